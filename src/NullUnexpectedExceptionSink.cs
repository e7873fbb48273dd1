namespace HiMediator;

/// <summary>
/// The default sink; it drops what it is given. A sink registered before AddHiMediator is kept.
/// </summary>
internal sealed class NullUnexpectedExceptionSink : IUnexpectedExceptionSink
{
    public void Report(Exception exception)
    {
    }
}
