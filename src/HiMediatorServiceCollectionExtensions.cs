/*
 * Registers the mediator in a service collection. It runs the caller's configure callback on fresh
 * options, then adds core services, scanned handlers, explicit handlers and behaviors in that
 * order. Handlers go through TryAddEnumerable, so a pair found both by scanning and explicitly is
 * registered once, while different implementations for one request all stay.
 * ValidateHiMediatorRegistrations reports such duplicates. Core services use TryAdd, so
 * registrations the caller made earlier take precedence.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace HiMediator;

public static class HiMediatorServiceCollectionExtensions
{
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Assembly-scanning callers receive the warning from AddHandlersFromAssembly; explicit registrations are trimming-safe.")]
    public static IServiceCollection AddHiMediator(this IServiceCollection services, Action<HiMediatorOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var options = new HiMediatorOptions();
        // With no callback the defaults apply: no handlers or behaviors, transient handlers and
        // the default publisher.
        configure?.Invoke(options);

        AddCoreServices(services, options);
        AddDiscoveredHandlers(services, options);
        AddExplicitHandlers(services, options);
        AddBehaviors(services, options);

        return services;
    }

    private static void AddCoreServices(IServiceCollection services, HiMediatorOptions options)
    {
        services.TryAddTransient<Mediator>();
        // IMediator, ISender and IPublisher all resolve through this chain to a new transient
        // Mediator.
        services.TryAddTransient<IMediator>(static provider => provider.GetRequiredService<Mediator>());
        services.TryAddTransient<ISender>(static provider => provider.GetRequiredService<IMediator>());
        services.TryAddTransient<IPublisher>(static provider => provider.GetRequiredService<IMediator>());
        services.TryAddSingleton<IUnexpectedExceptionSink, NullUnexpectedExceptionSink>();
        services.TryAddSingleton(typeof(INotificationPublisher), options.NotificationPublisherType);
    }

    [RequiresUnreferencedCode("Assembly scanning requires handler types to be preserved.")]
    private static void AddDiscoveredHandlers(IServiceCollection services, HiMediatorOptions options)
    {
        foreach (var assembly in options.Assemblies)
        {
            foreach (var implementationType in AssemblyTypeLoader.GetLoadableTypes(assembly))
            {
                // Interfaces, abstract classes and open generic classes are skipped because none
                // can be constructed for a closed handler interface.
                if (!implementationType.IsClass || implementationType.IsAbstract || implementationType.ContainsGenericParameters)
                {
                    continue;
                }

                // A class implementing several handler interfaces gets one registration per
                // interface.
                foreach (var serviceType in GetHandlerInterfaces(implementationType))
                {
                    services.TryAddEnumerable(ServiceDescriptor.Describe(serviceType, implementationType, options.HandlerLifetime));
                }
            }
        }
    }

    private static void AddExplicitHandlers(IServiceCollection services, HiMediatorOptions options)
    {
        foreach (var registration in options.Handlers)
        {
            // Argument 0 is the request type for both IRequestHandler<,> and
            // INotificationHandler<>. For example, a handler of both IRequestHandler<A,R> and
            // IRequestHandler<B,R> registered with A keeps only the A interface.
            var serviceTypes = GetHandlerInterfaces(registration.HandlerType)
                .Where(serviceType => serviceType.GenericTypeArguments[0] == registration.RequestType)
                .ToArray();

            // This throws during AddHiMediator, before any provider is built.
            if (serviceTypes.Length == 0)
            {
                throw new InvalidOperationException(
                    $"Handler type '{registration.HandlerType.FullName}' does not handle request type '{registration.RequestType.FullName}'.");
            }

            foreach (var serviceType in serviceTypes)
            {
                services.TryAddEnumerable(ServiceDescriptor.Describe(serviceType, registration.HandlerType, options.HandlerLifetime));
            }
        }
    }

    private static void AddBehaviors(IServiceCollection services, HiMediatorOptions options)
    {
        foreach (var behavior in options.Behaviors)
        {
            // The record itself is added so that validation can read behaviors back. Plain
            // AddSingleton adds a copy on every AddHiMediator call, and validation removes the
            // duplicates with Distinct.
            services.AddSingleton(behavior);
            // Behaviors are always registered as transient.
            services.TryAddEnumerable(ServiceDescriptor.Transient(behavior.ServiceType, behavior.ImplementationType));
        }
    }

    /// <summary>
    /// Returns closed interfaces only, because GetInterfaces on a concrete type yields them already
    /// constructed.
    /// </summary>
    private static IEnumerable<Type> GetHandlerInterfaces(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.Interfaces)] Type implementationType) =>
        implementationType.GetInterfaces().Where(serviceType =>
            serviceType.IsGenericType &&
            (serviceType.GetGenericTypeDefinition() == typeof(IRequestHandler<,>) ||
             serviceType.GetGenericTypeDefinition() == typeof(INotificationHandler<>)));
}
