using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Generic fallback surface for native artifact blocks that no host renderer claimed. Shows
/// the host-supplied <see cref="Title"/> and <see cref="Kind"/> as a calm placeholder; the
/// block is still durable and replayable from chat history, it just doesn't have a richer
/// view in this host yet.
/// </summary>
/// <remarks>
/// Every interpolation goes through Blazor's text node mechanism, so artifact strings —
/// which can carry markdown-shaped or HTML-looking content from the tool that produced
/// them — render as escaped text and never trigger DOM side effects.
/// </remarks>
public class NativeArtifactFallback : ComponentBase
{
    /// <summary>
    /// Maximum number of characters rendered from <see cref="Title"/> or <see cref="Kind"/>.
    /// Defensive cap so a misbehaving caller can't blow up the bubble layout.
    /// </summary>
    private const int MaxLength = 200;

    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// A blank Title or Kind shows the fixed fallback text instead.
    /// </summary>
    private string DisplayTitle => Clamp(Title, "Native artifact");
    private string DisplayKind => Clamp(Kind, "unknown kind");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-native-artifact-fallback");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tl-native-artifact-title");
        builder.AddContent(4, DisplayTitle);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "tl-native-artifact-kind");
        builder.AddContent(8, DisplayKind);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.AddMarkupContent(10, "<div class=\"tl-native-artifact-note\">This view isn't available here.</div>");
        builder.CloseElement();
    }

    private static string Clamp(string value, string fallback)
    {
        // Whitespace-only counts as missing.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Newlines inside a single-line field are noise — collapse them to a space so
        // the card stays a one-liner. Length cap is a defensive bound, not a UX cap.
        var compact = value.ReplaceLineEndings(" ").Trim();
        // The cap applies after trimming. A 250-character title shows its first 200 characters
        // plus "…", which is 201 in all.
        return compact.Length <= MaxLength ? compact : string.Concat(compact.AsSpan(0, MaxLength), "…");
    }
}
