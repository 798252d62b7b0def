namespace Sailor.AI.EmbeddedChat.Contracts.Rendering;

using Microsoft.AspNetCore.Components;
using Sailor.AI.EmbeddedChat.Contracts.Artifacts;

/// <summary>What a native artifact renderer is asked to render.</summary>
public sealed record NativeArtifactRenderContext(NativeArtifactDescriptor Descriptor, string Locale, bool PrintFidelity);

/// <summary>A host's renderer for native artifacts.</summary>
public interface INativeArtifactRenderer
{
    /// <summary>Whether this renderer can show the descriptor.</summary>
    bool CanRender(NativeArtifactDescriptor descriptor);

    /// <summary>Renders the artifact; null when there is nothing to show.</summary>
    RenderFragment? Render(NativeArtifactRenderContext context);
}

/// <summary>Finds the renderer for a native artifact.</summary>
public interface INativeArtifactRendererRegistry
{
    /// <summary>The renderer for the descriptor, or null when none can render it.</summary>
    INativeArtifactRenderer? Resolve(NativeArtifactDescriptor descriptor);
}
