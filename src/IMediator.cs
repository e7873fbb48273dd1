namespace HiMediator;

/// <summary>
/// A single service that both sends requests and publishes notifications.
/// </summary>
public interface IMediator : ISender, IPublisher;
