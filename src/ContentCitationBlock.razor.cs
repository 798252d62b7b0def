/*
 * Renders a citation block as a "Sources" heading above an ordered list of links. Each citation
 * whose URL passes the codec's http check becomes a list item with a link that opens in a new tab,
 * plus an optional snippet.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Content;

namespace Sailor.AI.EmbeddedChat;

public class ContentCitationBlock : ComponentBase
{
    [Parameter, EditorRequired]
    public CitationContentBlock Block { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-content-citations");
        builder.AddMarkupContent(2, "<div class=\"tl-content-citations-title text-muted small\">Sources</div>");

        builder.OpenElement(3, "ol");
        builder.AddAttribute(4, "class", "tl-content-citation-list");
        foreach (var citation in Block.Citations)
        {
            // Citations whose URL fails the check are dropped. If every one is dropped, the list
            // is empty but the "Sources" heading still renders.
            if (!ContentBlockCodec.IsSafeHttpUrl(citation.Url))
            {
                continue;
            }

            builder.OpenElement(5, "li");
            builder.AddAttribute(6, "class", "tl-content-citation");

            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "href", citation.Url);
            builder.AddAttribute(9, "target", "_blank");
            // Opening in a new tab with noopener and noreferrer keeps the linked page away from
            // this window's opener and sends it no referrer.
            builder.AddAttribute(10, "rel", "noopener noreferrer");
            builder.AddContent(11, citation.Title);
            builder.CloseElement();

            // A null, empty or whitespace-only snippet adds no element, so no blank muted line
            // appears under the link.
            if (!string.IsNullOrWhiteSpace(citation.Snippet))
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "tl-content-citation-snippet text-muted small");
                builder.AddContent(14, citation.Snippet);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
