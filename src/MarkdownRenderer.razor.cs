using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Text.RegularExpressions;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Renders model markdown as HTML with raw HTML disabled, framed tables, and external links opening
/// in a new tab, then runs a JS decoration pass over the result.
/// </summary>
public class MarkdownRenderer : ComponentBase
{
    private ElementReference _root;

    // Pipeline shared across renderer instances. Markdown via Markdig gives us
    // headings, lists, code fences, inline code, blockquotes, tables and
    // autolinks. Raw HTML is disabled — LLM output shouldn't be able to inject
    // scripts through markdown pass-through.
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    // Absolute http(s) links that don't already carry a target open in a new tab.
    private static readonly Regex ExternalLinkRegex = new Regex(
        "<a href=\"(https?://[^\"]+)\"(?![^>]*\\btarget=)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // The scheme of a link target, when it has one; a target without one is relative.
    private static readonly Regex SchemeRegex = new Regex(
        "^[a-z][a-z0-9+.-]*:",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    [Parameter, EditorRequired] public string Source { get; set; } = string.Empty;
    [Parameter] public string PlaceholderText { get; set; } = "(empty)";

    // Whether the last `Source` / placeholder combination still needs its JS
    // decoration pass applied. Initialised true so the first render decorates; the
    // `ShouldRender` override keeps Blazor from re-rendering for unrelated parent
    // state changes, and `OnAfterRenderAsync` is then the single place where the
    // interop call lands.
    private bool _needsDecoration = true;
    private string? _renderedSource;
    private string? _renderedPlaceholder;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty Source shows the placeholder span. It captures no element reference and gets no
        // decoration.
        if (string.IsNullOrEmpty(Source))
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "text-muted small");
            builder.AddContent(2, PlaceholderText);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "markdown-content");
        builder.AddElementReferenceCapture(5, value => _root = value);
        builder.AddContent(6, (MarkupString)RenderedHtml);
        builder.CloseElement();
    }

    /// <summary>
    /// RenderedHtml re-parses the markdown on every render, so unrelated parent updates are skipped
    /// unless the inputs changed or decoration is still pending.
    /// </summary>
    protected override bool ShouldRender() =>
        _needsDecoration
        || Source != _renderedSource
        || PlaceholderText != _renderedPlaceholder;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Inputs are recorded before the interop call. If decoration fails, _needsDecoration stays
        // true and the next parent render retries.
        _renderedSource = Source;
        _renderedPlaceholder = PlaceholderText;
        _needsDecoration = !string.IsNullOrEmpty(Source);
        if (!_needsDecoration) return;   // empty/placeholder state carries no artefacts
        try
        {
            await JS.InvokeVoidAsync("sailorMarkdown.decorate", _root);
            _needsDecoration = false;    // only after the interop call succeeded
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
        catch (JSException) { }
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    private string RenderedHtml
    {
        get
        {
            using var writer = new StringWriter();
            var renderer = new Markdig.Renderers.HtmlRenderer(writer) { LinkRewriter = SafeLink };
            Pipeline.Setup(renderer);
            // The replacement must follow Setup, which installs the default table renderer;
            // replacing before it would be overwritten.
            renderer.ObjectRenderers.Replace<Markdig.Extensions.Tables.HtmlTableRenderer>(
                new Rendering.FramedTableRenderer());
            // Table spacing is normalised before parsing so that tables are recognised.
            var ast = Markdown.Parse(NormalizeTableSpacing(Source ?? string.Empty), Pipeline);
            renderer.Render(ast);
            var html = writer.ToString();
            // Runs over the finished HTML. Only double-quoted absolute http(s) hrefs written as
            // the first attribute are rewritten; relative, mailto and anchors already carrying a
            // target are left alone.
            html = ExternalLinkRegex.Replace(
                html,
                "<a href=\"$1\" target=\"_blank\" rel=\"noopener noreferrer\"");
            return html;
        }
    }

    /// <summary>
    /// Markdig writes link and image targets as given, so a <c>javascript:</c> target would run
    /// script on a click. Targets with a scheme other than http, https or mailto become an inert
    /// <c>#</c>; relative targets stay.
    /// </summary>
    internal static string SafeLink(string url)
    {
        var scheme = SchemeRegex.Match(url).Value.ToLowerInvariant();
        return scheme is "" or "http:" or "https:" or "mailto:" ? url : "#";
    }

    /// <summary>
    /// Delegates to <see cref="Shared.Formatting.MarkdownTableSpacing"/>.
    /// </summary>
    internal static string NormalizeTableSpacing(string src) =>
        Shared.Formatting.MarkdownTableSpacing.Normalize(src);

}
