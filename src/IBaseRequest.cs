namespace HiMediator;

/// <summary>
/// Untyped marker shared by every request, whatever its response type.
/// </summary>
public interface IBaseRequest;
