using Sailor.AI.EmbeddedChat.Contracts.Artifacts;
using Sailor.AI.EmbeddedChat.Contracts.Extensions;
using Sailor.AI.EmbeddedChat.Contracts.Rendering;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Extension handler registry keyed by event type.
/// </summary>
public sealed class ChatEventExtensionRegistry : IChatEventExtensionRegistry
{
    private readonly Dictionary<string, IChatEventExtensionHandler> _handlers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A second registration for the same type replaces the first; keys are case-sensitive.
    /// </summary>
    public void Register(string eventType, IChatEventExtensionHandler handler) =>
        _handlers[eventType] = handler;

    public IChatEventExtensionHandler? Resolve(string eventType) =>
        _handlers.TryGetValue(eventType, out IChatEventExtensionHandler? h) ? h : null;
}

/// <summary>
/// Minimal renderer registry; resolves the first renderer that can render a descriptor.
/// </summary>
public sealed class NativeArtifactRendererRegistry : INativeArtifactRendererRegistry
{
    private readonly List<INativeArtifactRenderer> _renderers = new();

    public void Register(INativeArtifactRenderer renderer) => _renderers.Add(renderer);

    /// <summary>
    /// Registration order decides which renderer wins when several can render one descriptor.
    /// </summary>
    public INativeArtifactRenderer? Resolve(NativeArtifactDescriptor descriptor) =>
        _renderers.FirstOrDefault(r => r.CanRender(descriptor));
}
