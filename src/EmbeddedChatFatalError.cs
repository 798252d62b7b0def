namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// A fatal error that consumers should surface as a prominent
/// message rather than rolling it into generic diagnostics output.
/// </summary>
/// <param name="Code">
/// Short, machine-readable identifier.
/// </param>
/// <param name="Message">
/// Human-friendly message to display.
/// </param>
public sealed record EmbeddedChatFatalError(string Code, string Message);
