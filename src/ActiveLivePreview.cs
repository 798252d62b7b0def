namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// The slice of <see cref="ChatShellState"/> the inline VML card reads. The card
/// re-mounts the ONE persistent live-preview overlay (<c>ChatShellState.HostsLivePreview</c>)
/// INTO its body when the env revision of a mutation-review tool call lands on its turn, and
/// renders a status placeholder while the open-tool is still running. Every field is sourced
/// from <see cref="ChatShellState"/> — the chat-shell.js helper shim already pinned these
/// values per-session, so the card never guesses.
/// </summary>
/// <param name="ToolUseId">The mutation-review slot this overlay belongs to. Drives the
/// per-card claim — only one card claims the persistent host at a time.</param>
/// <param name="Kind"><c>"model"</c> or <c>"viewer"</c>; mirrors the legacy overlay's kind.</param>
/// <param name="SessionId">Pinned live-preview session id (from the helper-shim's
/// <c>sailor.open_connect</c> call). Empty when the overlay was torn down.</param>
/// <param name="HubUrl">Pinned VML tunnel hub URL.</param>
/// <param name="TargetUrl">Pinned hidden-WebView landing URL.</param>
public sealed record ActiveLivePreview(
    string ToolUseId,
    string Kind,
    string SessionId,
    string HubUrl,
    string TargetUrl);
