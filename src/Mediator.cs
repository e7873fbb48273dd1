using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace HiMediator;

public sealed class Mediator : IMediator
{
    /// <summary>
    /// Looked up once; Send closes it over each request's runtime type.
    /// </summary>
    private static readonly MethodInfo SendCoreMethod =
        typeof(Mediator).GetMethod(nameof(SendCore), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly IServiceProvider _serviceProvider;
    private readonly INotificationPublisher _notificationPublisher;

    public Mediator(IServiceProvider serviceProvider, INotificationPublisher notificationPublisher)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentNullException.ThrowIfNull(notificationPublisher);

        _serviceProvider = serviceProvider;
        _notificationPublisher = notificationPublisher;
    }

    public Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
    {
        // SendCore resolves the handler synchronously, so a missing handler throws from Send
        // itself rather than from the returned task.
        ArgumentNullException.ThrowIfNull(request);

        // The handler and behaviours are services of the request's runtime type, so SendCore is
        // closed over it.
        return (Task<TResponse>)SendCoreMethod
            .MakeGenericMethod(request.GetType(), typeof(TResponse))
            .Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object[] { request, cancellationToken }, null)!;
    }

    public Task Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
        where TNotification : INotification
    {
        ArgumentNullException.ThrowIfNull(notification);

        // The static TNotification decides resolution: publishing through a base-typed variable
        // finds only that base type's handlers.
        var handlers = _serviceProvider.GetServices<INotificationHandler<TNotification>>();
        return _notificationPublisher.Publish(handlers, notification, cancellationToken);
    }

    private Task<TResponse> SendCore<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
        where TRequest : IRequest<TResponse>
    {
        // Throws InvalidOperationException when no handler is registered for this pair.
        var handler = _serviceProvider.GetRequiredService<IRequestHandler<TRequest, TResponse>>();
        // Nothing runs until the outermost delegate is invoked; each behaviour decides whether to
        // call its inner one.
        RequestHandlerDelegate<TResponse> next = () => handler.Handle(request, cancellationToken);

        // Wrapping from the last behaviour back to the first leaves the first registered outermost.
        foreach (var behavior in _serviceProvider.GetServices<IPipelineBehavior<TRequest, TResponse>>().Reverse())
        {
            // The copy is required: capturing next itself would make the lambda call itself
            // forever.
            var inner = next;
            next = () => behavior.Handle(request, inner, cancellationToken);
        }

        return next();
    }
}
