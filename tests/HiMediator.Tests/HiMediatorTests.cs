using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HiMediator.Tests;

public sealed class HiMediatorTests
{
    [Fact]
    public void AddHiMediator_ResolvesMediatorAndKeepsARegisteredOne()
    {
        // Each of the three interfaces resolves to a Mediator.
        using var provider = new ServiceCollection().AddHiMediator().BuildServiceProvider();
        Assert.IsType<Mediator>(provider.GetRequiredService<IMediator>());
        Assert.IsType<Mediator>(provider.GetRequiredService<ISender>());
        Assert.IsType<Mediator>(provider.GetRequiredService<IPublisher>());

        var existing = new Mediator(provider, new IgnoringPublisher());
        // An IMediator registered beforehand is kept, and ISender and IPublisher forward to that
        // same instance.
        using var keeping = new ServiceCollection().AddSingleton<IMediator>(existing).AddHiMediator().BuildServiceProvider();
        Assert.Same(existing, keeping.GetRequiredService<ISender>());
        Assert.Same(existing, keeping.GetRequiredService<IPublisher>());
    }

    [Fact]
    public void AddHandlersFromAssembly_RegistersConcreteHandlersOncePerInterface()
    {
        var assembly = typeof(Ping).Assembly;
        var services = new ServiceCollection()
            .AddHiMediator(options =>
            {
                options.HandlerLifetime = ServiceLifetime.Scoped;
                // Scanning twice, and again in a second AddHiMediator, must still yield one
                // descriptor per handler and interface.
                options.AddHandlersFromAssembly(assembly).AddHandlersFromAssembly(assembly);
            })
            .AddHiMediator(options => options.AddHandlersFromAssembly(assembly));

        // The abstract and open handlers are absent, PingHandler appears once per interface, and
        // the first call's Scoped lifetime survives the later Transient default.
        Assert.Equal(
            ["Count:CountHandler:Scoped", "Ping:PingHandler:Scoped", "Pinged:FailingPingedHandler:Scoped", "Pinged:PingHandler:Scoped", "Pinged:RecordingPingedHandler:Scoped"],
            HandlerRegistrations(services));
    }

    [Fact]
    public void AddHandler_RegistersOnlyTheNamedRequestAndRejectsAMismatch()
    {
        var services = new ServiceCollection().AddHiMediator(options => options
            .AddHandler<Ping, PingHandler>()
            .AddNotificationHandler<Pinged, RecordingPingedHandler>());
        // Transient is the lifetime when HandlerLifetime is left unset.
        Assert.Equal(["Ping:PingHandler:Transient", "Pinged:RecordingPingedHandler:Transient"], HandlerRegistrations(services));

        // PingHandler does not handle Count, so the mismatch fails while configuring, not at Send.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddHiMediator(options => options.AddHandler<Count, PingHandler>()));
    }

    [Fact]
    public async Task Send_ReturnsTheHandlersResponseAndThrowsWithoutAHandler()
    {
        using var provider = new ServiceCollection().AddHiMediator(options => options.AddHandler<Ping, PingHandler>()).BuildServiceProvider();
        var sender = provider.GetRequiredService<ISender>();

        Assert.Equal("hi pong", await sender.Send(new Ping("hi")));
        // Count has no handler here, so Send throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sender.Send(new Count()));
    }

    [Fact]
    public async Task Send_RunsBehaviorsFirstAddedOutermostAndSkipsRejectingOpenOnes()
    {
        var log = new List<string>();
        using var provider = new ServiceCollection().AddSingleton(log)
            .AddHiMediator(options => options
                .AddHandler<Ping, PingHandler>()
                .AddOpenBehavior(typeof(OuterBehavior<,>))
                .AddOpenBehavior(typeof(ValueResponseBehavior<,>))
                .AddBehavior<Ping, string, InnerPingBehavior>())
            .BuildServiceProvider();

        Assert.Equal("hi pong", await provider.GetRequiredService<ISender>().Send(new Ping("hi")));
        // ValueResponseBehavior is absent because string breaks its struct constraint;
        // OuterBehavior, added first, logs first.
        Assert.Equal(["outer", "inner"], log);

        // Open behaviours must be generic type definitions; a closed type throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddHiMediator(options => options.AddOpenBehavior(typeof(InnerPingBehavior))));
    }

    [Fact]
    public async Task Publish_ReportsAHandlersExceptionRunsTheNextAndPropagatesCancellation()
    {
        var log = new List<string>();
        var sink = new RecordingSink();
        using var provider = new ServiceCollection().AddSingleton(log).AddSingleton<IUnexpectedExceptionSink>(sink)
            .AddHiMediator(options => options
                .AddNotificationHandler<Pinged, FailingPingedHandler>()
                .AddNotificationHandler<Pinged, RecordingPingedHandler>())
            .BuildServiceProvider();
        var publisher = provider.GetRequiredService<IPublisher>();

        // The failing handler's exception goes to the sink instead of being thrown, and the next
        // handler still runs.
        await publisher.Publish(new Pinged());
        Assert.Equal(["failing", "recording"], log);
        Assert.IsType<InvalidOperationException>(Assert.Single(sink.Reported));

        // With a cancelled token the failing handler still runs, but RecordingPingedHandler's
        // cancellation propagates out of Publish.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => publisher.Publish(new Pinged(), new CancellationToken(true)));
        Assert.Equal(["failing", "recording", "failing"], log);
        // One report per publish; the cancellation itself is not reported.
        Assert.Equal(2, sink.Reported.Count);
    }

    [Fact]
    public void UseNotificationPublisher_LastCallWinsUnlessOneIsRegistered()
    {
        // Of two UseNotificationPublisher calls, the last one is used.
        using var provider = new ServiceCollection()
            .AddHiMediator(options => options.UseNotificationPublisher<SequentialContinueOnErrorPublisher>().UseNotificationPublisher<IgnoringPublisher>())
            .BuildServiceProvider();
        Assert.IsType<IgnoringPublisher>(provider.GetRequiredService<INotificationPublisher>());

        var existing = new IgnoringPublisher();
        // A publisher registered before AddHiMediator takes precedence over the configured one.
        using var keeping = new ServiceCollection().AddSingleton<INotificationPublisher>(existing)
            .AddHiMediator(options => options.UseNotificationPublisher<SequentialContinueOnErrorPublisher>())
            .BuildServiceProvider();
        Assert.Same(existing, keeping.GetRequiredService<INotificationPublisher>());
    }

    [Fact]
    public void ValidateHiMediatorRegistrations_WarnsOfSkippedBehaviorsOrThrowsNamingEveryBadRequest()
    {
        var assembly = typeof(Ping).Assembly;
        Action<HiMediatorOptions> configure = options => options.AddHandlersFromAssembly(assembly).AddOpenBehavior(typeof(ValueResponseBehavior<,>));
        // Configuring twice must not create duplicates that validation would then report.
        using var provider = new ServiceCollection().AddHiMediator(configure).AddHiMediator(configure).BuildServiceProvider();
        // The single warning names Ping, the request whose response type rules out the
        // struct-constrained behaviour.
        var warning = Assert.Single(provider.ValidateHiMediatorRegistrations(assembly).Warnings);
        Assert.Contains($"'{typeof(Ping).FullName}'", warning);

        // Ping ends up with two handler registrations and Count with none; one exception must name
        // both.
        using var failing = new ServiceCollection()
            .AddHiMediator(options => options.AddHandler<Ping, PingHandler>())
            .AddTransient<IRequestHandler<Ping, string>, PingHandler>()
            .BuildServiceProvider();
        var exception = Assert.Throws<InvalidOperationException>(() => failing.ValidateHiMediatorRegistrations(assembly));
        Assert.Contains($"'{typeof(Ping).FullName}'", exception.Message);
        Assert.Contains($"'{typeof(Count).FullName}'", exception.Message);
    }

    /// <summary>
    /// Ordinal sorting makes the comparison independent of registration order.
    /// </summary>
    private static string[] HandlerRegistrations(IServiceCollection services) =>
        services
            .Where(descriptor => descriptor.ServiceType.IsGenericType &&
                (descriptor.ServiceType.GetGenericTypeDefinition() == typeof(IRequestHandler<,>) ||
                 descriptor.ServiceType.GetGenericTypeDefinition() == typeof(INotificationHandler<>)))
            .Select(descriptor => $"{descriptor.ServiceType.GenericTypeArguments[0].Name}:{descriptor.ImplementationType!.Name}:{descriptor.Lifetime}")
            .Order(StringComparer.Ordinal)
            .ToArray();
}
