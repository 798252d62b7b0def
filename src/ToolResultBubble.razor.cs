using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sailor.AI.EmbeddedChat
{
    /// <summary>
    /// Standalone tool-result bubble — rendered when a tool's result
    /// isn't paired with an assistant <c>tool_use</c> turn in the same
    /// timeline. Once the assistant's <c>tool_use</c> turn arrives,
    /// <see cref="Timeline"/> stops rendering this bubble for the
    /// paired tool turn (the result will appear inside the
    /// <see cref="ToolUseChip"/>'s expansion instead via
    /// <c>FindResultContent</c>).
    /// <para>
    /// Visually de-emphasised: muted background + small caption above
    /// the content. Error results get a danger tint.
    /// </para>
    /// </summary>
    public class ToolResultBubble : ComponentBase
    {
        /// <summary>Result body, already truncated by the host's tool-result-preview cap.</summary>
        [Parameter, EditorRequired] public string Content { get; set; } = "";

        /// <summary>The tool-use id this result pairs against (shown in the caption).</summary>
        [Parameter] public string? ToolUseId { get; set; }

        /// <summary>Set when the result body is an error string (drives the muted-error styling).</summary>
        [Parameter] public bool IsError { get; set; }

        /// <inheritdoc/>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Used only when Timeline finds no committed assistant turn with the same ToolUseId;
            // otherwise the result appears inside that turn's ToolUseChip.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tl-bubble tl-bubble-tool-result " + (IsError ? "tl-tool-result-error" : ""));

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tl-tool-result-header");
            builder.OpenElement(4, "small");
            builder.AddContent(5, "tool_result · ");
            // A null id is shown as "(unknown)".
            builder.AddContent(6, ToolUseId ?? "(unknown)");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(8, "pre");
            builder.AddAttribute(9, "class", "tl-tool-result-content");
            // AddContent HTML-encodes the text, and the pre element keeps its line breaks and
            // spacing.
            builder.AddContent(10, Content);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
