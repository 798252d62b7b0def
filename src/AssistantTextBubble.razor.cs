/*
 * Renders one assistant message bubble. A collapsible reasoning section is drawn first when
 * Reasoning has text. It is followed by exactly one body: typing dots, a list of content blocks,
 * or Content as markdown. Blocks take precedence over Content whenever any are present. While
 * Streaming, a cursor is appended after the blocks or the markdown. Chip clicks, file transfer and
 * the artifact renderer registry are passed down to each block renderer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Content;
using Sailor.AI.EmbeddedChat.Contracts.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;

namespace Sailor.AI.EmbeddedChat;

public class AssistantTextBubble : ComponentBase
{
    /// <summary>
    /// Appended after the final block or the markdown only while Streaming.
    /// </summary>
    private const string CursorMarkup = "<span class=\"tl-cursor\">▌</span>";

    [Parameter] [EditorRequired] public string Content { get; set; } = "";

    /// <summary>
    /// Rich-content blocks of the assistant's message.
    /// When <c>null</c> or empty the bubble falls back to rendering
    /// <see cref="Content"/> as a single markdown stream. When populated the
    /// bubble renders block-by-block in order, each via
    /// <see cref="ContentBlockRenderer"/>.
    /// </summary>
    [Parameter] public IReadOnlyList<ContentBlock>? Blocks { get; set; }

    [Parameter] public IEmbeddedFileTransfer? FileTransfer { get; set; }
    [Parameter] public INativeArtifactRendererRegistry? ArtifactRendererRegistry { get; set; }

    [Parameter] public string? Reasoning { get; set; }
    [Parameter] public bool Streaming { get; set; }
    /// <summary>
    /// The reasoning panel is open only during streaming before any answer text has arrived. It is
    /// rendered closed once Content gains its first character or streaming ends.
    /// </summary>
    private bool ReasoningOpen => Streaming && string.IsNullOrEmpty(Content);

    /// <summary>
    /// Forwarded to every rendered block so clicks on
    /// <see cref="ActionChips"/> propagate up to the chat host.
    /// </summary>
    [Parameter] public EventCallback<string> OnChipClicked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-bubble tl-bubble-assistant");

        // Whitespace-only reasoning produces no panel.
        if (!string.IsNullOrWhiteSpace(Reasoning))
        {
            builder.OpenElement(2, "details");
            builder.AddAttribute(3, "class", "tl-reasoning mb-2");
            builder.AddAttribute(4, "open", ReasoningOpen);
            builder.AddMarkupContent(5,
                "<summary class=\"text-muted small tl-reasoning-summary\" style=\"cursor:pointer;user-select:none;\">💭 Thinking</summary>\n            ");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "text-muted small border-start ps-2 mt-1 tl-reasoning-body");
            builder.OpenComponent<MarkdownRenderer>(8);
            builder.AddComponentParameter(9, "Source", Reasoning);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        var blocks = Blocks;
        var hasBlocks = blocks is { Count: > 0 };

        // With no text and no blocks the body is empty, apart from the dots below.
        if (string.IsNullOrEmpty(Content) && !hasBlocks)
        {
            // Dots show only when streaming with no reasoning panel, so an empty, finished message
            // renders an empty bubble.
            if (Streaming && string.IsNullOrWhiteSpace(Reasoning))
            {
                builder.AddMarkupContent(10,
                    "<div class=\"tl-typing-dots\"><span></span><span></span><span></span></div>");
            }
        }
        else if (hasBlocks)
        {
            for (var i = 0; i < blocks!.Count; i++)
            {
                var block = blocks[i];
                builder.OpenComponent<ContentBlockRenderer>(11);
                builder.AddComponentParameter(12, "Block", block);
                // Chip clicks from any block reach this bubble's OnChipClicked.
                builder.AddComponentParameter(13, "OnChipClicked", EventCallback.Factory.Create<string>(this, OnChipClicked));
                builder.AddComponentParameter(14, "FileTransfer", FileTransfer);
                builder.AddComponentParameter(15, "ArtifactRendererRegistry", ArtifactRendererRegistry);
                // The key pairs index and Kind, for example "0:Text". If the block at a position
                // changes kind, a new renderer instance replaces the old one instead of reusing
                // it.
                builder.SetKey($"{i}:{block.Kind}");
                builder.CloseComponent();
            }
            if (Streaming)
            {
                builder.AddMarkupContent(16, CursorMarkup);
            }
        }
        else
        {
            // Reached only when Content is non-empty and there are no blocks.
            builder.OpenComponent<MarkdownRenderer>(17);
            builder.AddComponentParameter(18, "Source", Content);
            builder.CloseComponent();
            if (Streaming)
            {
                builder.AddMarkupContent(19, CursorMarkup);
            }
        }

        builder.CloseElement();
    }
}
