using Markdig.Extensions.Tables;

namespace Sailor.AI.EmbeddedChat.Rendering;

/// <summary>
/// HtmlTableRenderer that emits a horizontal-scroll container plus a sibling
/// expand button. The button lives outside the scroll container (which has
/// overflow:auto and would clip it) but inside a positioned frame, so it
/// stays pinned while the table scrolls underneath.
/// </summary>
internal sealed class FramedTableRenderer : HtmlTableRenderer
{
    protected override void Write(HtmlRenderer renderer, Table table)
    {
        foreach (var cls in new[]
        {
            "table", "table-sm", "table-striped",
            "table-bordered", "align-middle", "markdown-table",
        })
        {
            // These classes must be added before base.Write, which emits the table's attributes.
            table.GetAttributes().AddClass(cls);
        }

        // EnsureLine stops the wrapper from being appended to the previous output's line.
        renderer.EnsureLine().WriteLine("<div class=\"md-table-frame\"><div class=\"md-table-wrap\">");
        base.Write(renderer, table);
        renderer.WriteLine("</div><button type=\"button\" class=\"md-table-expand\" title=\"Expand table\" aria-label=\"Expand table to full screen\">⤢</button></div>");
    }
}
