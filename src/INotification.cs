namespace HiMediator;

/// <summary>
/// Marker for messages delivered to any number of handlers, returning nothing.
/// </summary>
public interface INotification;
