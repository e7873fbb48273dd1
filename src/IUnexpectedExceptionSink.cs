namespace HiMediator;

/// <summary>
/// Receives the exceptions that a notification publisher catches instead of throwing.
/// </summary>
public interface IUnexpectedExceptionSink
{
    void Report(Exception exception);
}
