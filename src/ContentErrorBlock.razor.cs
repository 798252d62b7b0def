/*
 * Shows an error block as a muted, bordered box with an icon and the message. When a detail text
 * is present, it goes in a collapsed native details element that the user can expand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Content;

namespace Sailor.AI.EmbeddedChat;

public class ContentErrorBlock : ComponentBase
{
    [Parameter, EditorRequired]
    public ErrorContentBlock Block { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-content-error text-muted small border rounded p-2");
        builder.AddMarkupContent(2, "<i class=\"bi bi-exclamation-circle me-1\"></i>");
        builder.AddContent(3, Block.Message);

        // A blank or whitespace-only Detail renders no "Details" toggle. Otherwise the detail
        // stays hidden until the summary is clicked, with no component state involved.
        if (!string.IsNullOrWhiteSpace(Block.Detail))
        {
            builder.OpenElement(4, "details");
            builder.AddAttribute(5, "class", "tl-content-error-detail mt-1");
            builder.AddMarkupContent(6, "<summary style=\"cursor:pointer;user-select:none;\">Details</summary>");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "tl-content-error-detail-body");
            builder.AddContent(9, Block.Detail);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
