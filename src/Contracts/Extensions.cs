namespace Sailor.AI.EmbeddedChat.Contracts.Extensions;

/// <summary>Handles a chat event type the panel itself does not know.</summary>
public interface IChatEventExtensionHandler
{
}

/// <summary>Extension handlers keyed by event type.</summary>
public interface IChatEventExtensionRegistry
{
    /// <summary>Registers the handler for an event type.</summary>
    void Register(string eventType, IChatEventExtensionHandler handler);

    /// <summary>The handler for an event type, or null.</summary>
    IChatEventExtensionHandler? Resolve(string eventType);
}
