/*
 * Holds the warnings from a registration validation that found no errors.
 */
namespace HiMediator;

public sealed class HiMediatorValidationResult
{
    internal HiMediatorValidationResult(IReadOnlyList<string> warnings)
    {
        Warnings = warnings;
    }

    public IReadOnlyList<string> Warnings { get; }
}
