/*
 * Collects the mediator configuration that the AddHiMediator callback fills in. It holds the
 * assemblies to scan, explicit handler and behavior registrations, the handler lifetime and the
 * notification publisher type. AddHiMediator reads these right after the callback returns. Value
 * equality on the registration records lets each Add method skip a pair that was already added,
 * and the assembly set ignores repeats.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace HiMediator;

public sealed class HiMediatorOptions
{
    /// <summary>
    /// A set, so adding the same assembly twice still scans it only once.
    /// </summary>
    private readonly HashSet<Assembly> _assemblies = new();
    private readonly List<HandlerRegistration> _handlers = new();
    private readonly List<BehaviorRegistration> _behaviors = new();

    internal IReadOnlyCollection<Assembly> Assemblies => _assemblies;
    internal IReadOnlyList<HandlerRegistration> Handlers => _handlers;
    internal IReadOnlyList<BehaviorRegistration> Behaviors => _behaviors;

    /// <summary>
    /// Applies to both scanned and explicit handlers; behaviors are registered as transient
    /// regardless of this value.
    /// </summary>
    public ServiceLifetime HandlerLifetime { get; set; } = ServiceLifetime.Transient;

    /// <summary>
    /// Registered with TryAddSingleton, so an INotificationPublisher already in the service
    /// collection takes precedence over this type.
    /// </summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]
    internal Type NotificationPublisherType { get; private set; } = typeof(SequentialContinueOnErrorPublisher);

    [RequiresUnreferencedCode("Assembly scanning requires handler types to be preserved.")]
    public HiMediatorOptions AddHandlersFromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // Only records the assembly; its types are enumerated later, in AddDiscoveredHandlers.
        _assemblies.Add(assembly);
        return this;
    }

    public HiMediatorOptions AddHandler<TRequest, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.Interfaces)] THandler>()
        where TRequest : IBaseRequest
        where THandler : class
    {
        // Nothing here checks that THandler actually handles TRequest; AddHiMediator throws
        // InvalidOperationException for a mismatched pair.
        var registration = new HandlerRegistration(typeof(TRequest), typeof(THandler));
        // Record equality makes a repeated call with the same pair a no-op.
        if (!_handlers.Contains(registration))
        {
            _handlers.Add(registration);
        }

        return this;
    }

    public HiMediatorOptions AddNotificationHandler<TNotification, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.Interfaces)] THandler>()
        where TNotification : INotification
        where THandler : class, INotificationHandler<TNotification>
    {
        var registration = new HandlerRegistration(typeof(TNotification), typeof(THandler));
        if (!_handlers.Contains(registration))
        {
            _handlers.Add(registration);
        }

        return this;
    }

    public HiMediatorOptions AddOpenBehavior([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type behaviorType)
    {
        ArgumentNullException.ThrowIfNull(behaviorType);

        // Only an open definition written like typeof(X<,>) passes; a closed constructed type is
        // rejected here.
        if (!behaviorType.IsGenericTypeDefinition)
        {
            throw new ArgumentException("An open behavior must be a generic type definition.", nameof(behaviorType));
        }

        // Keyed to the open IPipelineBehavior<,>, so the container closes the behavior for each
        // request and response pair it resolves.
        var registration = new BehaviorRegistration(typeof(IPipelineBehavior<,>), behaviorType);
        if (!_behaviors.Contains(registration))
        {
            _behaviors.Add(registration);
        }

        return this;
    }

    public HiMediatorOptions AddBehavior<TRequest, TResponse, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TBehavior>()
        where TBehavior : class, IPipelineBehavior<TRequest, TResponse>
    {
        // A closed service type, so this behavior applies only to the TRequest/TResponse pair.
        var registration = new BehaviorRegistration(typeof(IPipelineBehavior<TRequest, TResponse>), typeof(TBehavior));
        if (!_behaviors.Contains(registration))
        {
            _behaviors.Add(registration);
        }

        return this;
    }

    public HiMediatorOptions UseNotificationPublisher<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TPublisher>()
        where TPublisher : class, INotificationPublisher
    {
        // The last call wins.
        NotificationPublisherType = typeof(TPublisher);
        return this;
    }
}
