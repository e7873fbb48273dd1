using HiMediator;
using Microsoft.Extensions.DependencyInjection;

// With no arguments a single "hello" request is sent, so a bare run still shows the pipeline at
// work.
var texts = args.Length > 0 ? args : ["hello"];
var assembly = typeof(Echo).Assembly;

var services = new ServiceCollection();
services.AddHiMediator(options => options
    .AddHandlersFromAssembly(assembly)
    .AddOpenBehavior(typeof(LoggingBehavior<,>)));
using var provider = services.BuildServiceProvider();

// Validation throws for requests it cannot serve; only its non-fatal warnings reach this loop.
foreach (var warning in provider.ValidateHiMediatorRegistrations(assembly).Warnings)
{
    Console.WriteLine($"warning: {warning}");
}

var sender = provider.GetRequiredService<ISender>();
foreach (var text in texts)
{
    // Each Send prints LoggingBehavior's before and after lines around the echo, because the open
    // behaviour wraps every request.
    Console.WriteLine(await sender.Send(new Echo(text)));
}

await provider.GetRequiredService<IPublisher>().Publish(new Greeted("everyone"));

public sealed record Echo(string Text) : IRequest<string>;

public sealed class EchoHandler : IRequestHandler<Echo, string>
{
    public Task<string> Handle(Echo request, CancellationToken cancellationToken) =>
        Task.FromResult($"echo: {request.Text}");
}

public sealed class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        Console.WriteLine($"before {request}");
        // The handler runs inside next(), so "after" is printed only when it completes without
        // throwing.
        var response = await next();
        Console.WriteLine($"after {request}");
        return response;
    }
}

public sealed record Greeted(string Name) : INotification;

public sealed class FirstGreetedHandler : INotificationHandler<Greeted>
{
    public Task Handle(Greeted notification, CancellationToken cancellationToken)
    {
        Console.WriteLine($"first handler greeted {notification.Name}");
        return Task.CompletedTask;
    }
}

public sealed class SecondGreetedHandler : INotificationHandler<Greeted>
{
    public Task Handle(Greeted notification, CancellationToken cancellationToken)
    {
        Console.WriteLine($"second handler greeted {notification.Name}");
        return Task.CompletedTask;
    }
}
