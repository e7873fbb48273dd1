/*
 * Checks a built service provider against the request classes found in the given assemblies. Every
 * concrete class implementing IRequest<T> must resolve exactly one IRequestHandler for each
 * response type it declares. Missing or multiple handlers are collected as errors and thrown
 * together as one exception. Open behaviors whose generic constraints reject a request only
 * produce warnings, which are returned in the result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace HiMediator;

public static class HiMediatorServiceProviderExtensions
{
    [RequiresUnreferencedCode("Registration validation scans request types in assemblies.")]
    public static HiMediatorValidationResult ValidateHiMediatorRegistrations(
        this IServiceProvider serviceProvider,
        params Assembly[] assemblies)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentNullException.ThrowIfNull(assemblies);

        var errors = new List<string>();
        var warnings = new List<string>();
        // Distinct collapses the duplicate records that repeated AddHiMediator calls produce.
        var behaviorRegistrations = serviceProvider.GetServices<BehaviorRegistration>().Distinct().ToArray();

        // ToHashSet drops repeats when an assembly is passed twice, and the ordinal ordering keeps
        // the error and warning order stable.
        var requestTypes = assemblies
            .SelectMany(AssemblyTypeLoader.GetLoadableTypes)
            .Where(type =>
                type is not null &&
                type.IsClass &&
                !type.IsAbstract &&
                !type.ContainsGenericParameters &&
                type.GetInterfaces().Any(interfaceType =>
                    interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IRequest<>)))
            .ToHashSet()
            .OrderBy(type => type.FullName, StringComparer.Ordinal);

        foreach (var requestType in requestTypes)
        {
            // A class implementing IRequest<A> and IRequest<B> is checked once for each response
            // type.
            foreach (var requestInterface in requestType.GetInterfaces()
                         .Where(interfaceType => interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IRequest<>)))
            {
                var responseType = requestInterface.GenericTypeArguments[0];

                // Only open behaviors are tested. MakeGenericType throws ArgumentException when a
                // constraint rejects the pair, and the constructed type is discarded.
                foreach (var behaviorRegistration in behaviorRegistrations.Where(item => item.ImplementationType.IsGenericTypeDefinition))
                {
                    try
                    {
                        behaviorRegistration.ImplementationType.MakeGenericType(requestType, responseType);
                    }
                    catch (ArgumentException)
                    {
                        warnings.Add($"Behavior '{behaviorRegistration.ImplementationType.FullName}' is skipped for request '{requestType.FullName}' because its generic constraints do not match.");
                    }
                }

                var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, responseType);
                // Resolving instantiates every handler, so a handler with an unresolvable
                // dependency throws here rather than being reported as an error.
                var handlers = serviceProvider.GetServices(handlerType).ToArray();

                if (handlers.Length == 0)
                {
                    errors.Add($"No handler is registered for request type '{requestType.FullName}'.");
                    // Skips the multiple-handler check, which cannot apply.
                    continue;
                }

                if (handlers.Length > 1)
                {
                    var handlerNames = string.Join(", ", handlers.Select(handler => handler?.GetType().FullName ?? "<null>"));
                    errors.Add($"Multiple handlers are registered for request type '{requestType.FullName}': {handlerNames}.");
                }
            }
        }

        // All errors are reported together, and any warnings are discarded in that case.
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(
                "hiMediator registration validation failed:" + Environment.NewLine +
                string.Join(Environment.NewLine, errors.Select(error => "- " + error)));
        }

        return new HiMediatorValidationResult(warnings.AsReadOnly());
    }
}
