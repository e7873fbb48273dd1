namespace HiMediator;

/// <summary>
/// TResponse ties a request to its handler's result type and adds no members.
/// </summary>
public interface IRequest<TResponse> : IBaseRequest;
