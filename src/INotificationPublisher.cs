namespace HiMediator;

/// <summary>
/// Decides how the resolved handlers run, including their order and error handling.
/// </summary>
public interface INotificationPublisher
{
    Task Publish<TNotification>(IEnumerable<INotificationHandler<TNotification>> handlers, TNotification notification, CancellationToken cancellationToken)
        where TNotification : INotification;
}
