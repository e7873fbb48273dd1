namespace HiMediator;

/// <summary>
/// Taking IRequest&lt;TResponse&gt; lets the response type be inferred from the request alone.
/// </summary>
public interface ISender
{
    Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default);
}
