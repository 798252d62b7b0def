/*
 * Renders artifacts whose kind is exactly "word-list" as a ul with class word-list, one li per
 * word of the descriptor's title.
 */
namespace SailorChatHost;

using Microsoft.AspNetCore.Components;
using Sailor.AI.EmbeddedChat.Contracts.Artifacts;
using Sailor.AI.EmbeddedChat.Contracts.Rendering;

/// <summary>The host's renderer for "word-list" artifacts: the title's words as a list.</summary>
public sealed class WordListRenderer : INativeArtifactRenderer
{
    /// <inheritdoc/>
    public bool CanRender(NativeArtifactDescriptor descriptor) => descriptor.Kind == "word-list";

    /// <inheritdoc/>
    public RenderFragment? Render(NativeArtifactRenderContext context) => builder =>
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "word-list");
        // Splitting on spaces drops empty entries, so "big  red  boat" gives three items and a
        // blank title gives an empty list.
        foreach (string word in context.Descriptor.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            builder.OpenElement(2, "li");
            builder.AddContent(3, word);
            builder.CloseElement();
        }

        builder.CloseElement();
    };
}
