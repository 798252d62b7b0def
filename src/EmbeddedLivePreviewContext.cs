using Microsoft.AspNetCore.Components;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Bundles the active live-data preview slot, the form-open flag and the
/// dismiss callback.
/// </summary>
public sealed record EmbeddedLivePreviewContext(
    ActiveLivePreview? Preview,
    bool FormOpen,
    EventCallback Dismiss);
