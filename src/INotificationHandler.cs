namespace HiMediator;

/// <summary>
/// The in modifier lets a base-notification handler stand where a derived one is expected.
/// </summary>
public interface INotificationHandler<in TNotification>
    where TNotification : INotification
{
    Task Handle(TNotification notification, CancellationToken cancellationToken);
}
