namespace HiMediator.Tests;

// Scanning this assembly finds every handler below; the abstract and open generic ones must be skipped.

public sealed record Ping(string Text) : IRequest<string>;

/// <summary>
/// Some tests register no handler for this request, so Send and validation have something to fail
/// on.
/// </summary>
public sealed record Count : IRequest<int>;

public sealed record Pinged : INotification;

/// <summary>
/// Serves a request and a notification, so scanning registers it under two interfaces.
/// </summary>
public sealed class PingHandler : IRequestHandler<Ping, string>, INotificationHandler<Pinged>
{
    public Task<string> Handle(Ping request, CancellationToken cancellationToken) => Task.FromResult(request.Text + " pong");

    public Task Handle(Pinged notification, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class CountHandler : IRequestHandler<Count, int>
{
    public Task<int> Handle(Count request, CancellationToken cancellationToken) => Task.FromResult(1);
}

/// <summary>
/// Abstract, so scanning must skip it; CountHandler stays Count's only handler.
/// </summary>
public abstract class AbstractCountHandler : IRequestHandler<Count, int>
{
    public abstract Task<int> Handle(Count request, CancellationToken cancellationToken);
}

/// <summary>
/// Open generic, so scanning must not register it for Pinged.
/// </summary>
public sealed class OpenNotificationHandler<T> : INotificationHandler<T>
    where T : INotification
{
    public Task Handle(T notification, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Logs before throwing, so tests can see it ran ahead of the next handler.
/// </summary>
public sealed class FailingPingedHandler(List<string> log) : INotificationHandler<Pinged>
{
    public Task Handle(Pinged notification, CancellationToken cancellationToken)
    {
        log.Add("failing");
        throw new InvalidOperationException("failing handler");
    }
}

public sealed class RecordingPingedHandler(List<string> log) : INotificationHandler<Pinged>
{
    public Task Handle(Pinged notification, CancellationToken cancellationToken)
    {
        // Checked before logging, so a cancelled publish adds no "recording" entry.
        cancellationToken.ThrowIfCancellationRequested();
        log.Add("recording");
        return Task.CompletedTask;
    }
}

public sealed class OuterBehavior<TRequest, TResponse>(List<string> log) : IPipelineBehavior<TRequest, TResponse>
{
    public Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        log.Add("outer");
        return next();
    }
}

/// <summary>
/// Closed over Ping, so AddOpenBehavior must reject it.
/// </summary>
public sealed class InnerPingBehavior(List<string> log) : IPipelineBehavior<Ping, string>
{
    public Task<string> Handle(Ping request, RequestHandlerDelegate<string> next, CancellationToken cancellationToken)
    {
        log.Add("inner");
        return next();
    }
}

/// <summary>
/// A string response cannot meet the struct constraint, so this is skipped for Ping and warned
/// about, while Count's int satisfies it.
/// </summary>
public sealed class ValueResponseBehavior<TRequest, TResponse>(List<string> log) : IPipelineBehavior<TRequest, TResponse>
    where TResponse : struct
{
    public Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        log.Add("value");
        return next();
    }
}

/// <summary>
/// Collects the exceptions the publisher reports instead of letting them escape.
/// </summary>
public sealed class RecordingSink : IUnexpectedExceptionSink
{
    public List<Exception> Reported { get; } = new();

    public void Report(Exception exception) => Reported.Add(exception);
}

/// <summary>
/// Runs no handlers; used where only which publisher is registered matters.
/// </summary>
public sealed class IgnoringPublisher : INotificationPublisher
{
    public Task Publish<TNotification>(IEnumerable<INotificationHandler<TNotification>> handlers, TNotification notification, CancellationToken cancellationToken)
        where TNotification : INotification => Task.CompletedTask;
}
