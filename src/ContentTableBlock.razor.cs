using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Sailor.AI.EmbeddedChat.Contracts.Content;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Renders a <c>table</c> content block with an optional caption, inside the same
/// <c>md-table-*</c> frame and expand button that markdown tables use. Cell values are
/// markdown rendered inline (no block elements), using the same escape-free pipeline as
/// the markdown renderer.
/// </summary>
public class ContentTableBlock : ComponentBase
{
    /// <summary>
    /// Captured on every render so the JS decoration pass in OnAfterRenderAsync gets the current
    /// table element.
    /// </summary>
    private ElementReference _root;

    [Parameter, EditorRequired]
    public TableContentBlock Block { get; set; } = null!;

    // Inline-only markdown: bold/italic/code/links, no block elements (a cell is not a paragraph
    // element) and raw HTML disabled for safety. Matches MarkdownRenderer's escape-free pipeline.
    private static readonly MarkdownPipeline InlinePipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-content-table markdown-content");
        builder.AddElementReferenceCapture(2, value => _root = value);
        if (!string.IsNullOrWhiteSpace(Block.Caption))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "tl-content-table-caption text-muted small");
            builder.AddContent(5, Block.Caption);
            builder.CloseElement();
        }
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "md-table-frame");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "md-table-wrap");
        builder.OpenElement(10, "table");
        builder.AddAttribute(11, "class", "table table-sm table-striped table-bordered align-middle markdown-table");
        builder.OpenElement(12, "thead");
        builder.OpenElement(13, "tr");
        // Column headers go through the same inline markdown as cells, so a header can carry bold,
        // code or a link.
        foreach (var column in Block.Columns)
        {
            builder.OpenElement(14, "th");
            builder.AddAttribute(15, "scope", "col");
            builder.AddContent(16, (MarkupString)RenderInline(column));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n                ");
        builder.OpenElement(18, "tbody");
        foreach (var row in Block.Rows)
        {
            builder.OpenElement(19, "tr");
            // Cells are counted from Columns, not from the row. A short row gets empty cells and
            // values past the last column are dropped, so every row matches the header's width.
            for (var i = 0; i < Block.Columns.Count; i++)
            {
                builder.OpenElement(20, "td");
                builder.AddContent(21, (MarkupString)RenderInline(i < row.Count ? row[i] : null));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");
        builder.AddMarkupContent(23, "<button type=\"button\" class=\"md-table-expand\" title=\"Expand table\" aria-label=\"Expand table to full screen\">⤢</button>");
        builder.CloseElement();
        builder.CloseElement();
    }

    private static string RenderInline(string? source)
    {
        // Null or empty input gives an empty cell without calling Markdig.
        if (string.IsNullOrEmpty(source)) return string.Empty;
        // Rendered through MarkdownRenderer's link check, so a cell's link cannot carry script.
        using var writer = new StringWriter();
        var renderer = new Markdig.Renderers.HtmlRenderer(writer) { LinkRewriter = MarkdownRenderer.SafeLink };
        InlinePipeline.Setup(renderer);
        renderer.Render(Markdown.Parse(source, InlinePipeline));
        var html = writer.ToString().Trim();
        // A single cell renders as one <p>…</p> — unwrap it for an inline fragment.
        const string open = "<p>", close = "</p>";
        // Unwrap only when the whole output is a single paragraph. "a\n\nb" renders as
        // "<p>a</p>\n<p>b</p>", which starts and ends with the tags but holds a second "<p>", so
        // it stays wrapped.
        if (html.StartsWith(open, StringComparison.Ordinal) &&
            html.EndsWith(close, StringComparison.Ordinal) &&
            html.IndexOf(open, open.Length, StringComparison.Ordinal) < 0)
        {
            html = html[open.Length..^close.Length];
        }
        return html;
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// This runs after every render, not only the first, so a re-rendered table is decorated again.
    /// Interop failures are swallowed so that a disconnected circuit or a script error never fails
    /// the render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            await JS.InvokeVoidAsync("sailorMarkdown.decorate", _root);
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (JSException) { }
    }
}
