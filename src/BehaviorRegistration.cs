/*
 * Pairs a pipeline-behavior service type with the implementation registered for it.
 */
using System.Diagnostics.CodeAnalysis;

namespace HiMediator;

internal sealed record BehaviorRegistration(
    Type ServiceType,
    [property: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type ImplementationType);
