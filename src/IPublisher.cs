namespace HiMediator;

/// <summary>
/// Mediator resolves handlers by the compile-time TNotification, not the runtime type.
/// </summary>
public interface IPublisher
{
    Task Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
        where TNotification : INotification;
}
