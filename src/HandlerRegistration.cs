/*
 * Pairs an explicitly added handler with the request or notification type it must handle.
 */
using System.Diagnostics.CodeAnalysis;

namespace HiMediator;

internal sealed record HandlerRegistration(
    Type RequestType,
    [property: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.Interfaces)] Type HandlerType);
