/*
 * Shows a row of chip buttons built from either a typed choice list or a JSON string.
 * OnParametersSet decides on the list once per parameter update and stores it in _resolved.
 * BuildRenderTree then draws a button for each stored choice. Clicking a chip invokes
 * OnChipClicked with that choice's Value. The style block is emitted after the chip row on every
 * render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sailor.AI.EmbeddedChat.Contracts.Content;
using System.Text.Json;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Renders a row of clickable choice chips for an SAI <c>action-chips</c>
/// content block. Clicking a chip flows up to the chat host, which sends
/// the chip's text as the next user message.
///
/// <para>
/// <b>Accepts</b> either a typed <see cref="Choices"/> list (production)
/// or a raw JSON <see cref="Json"/> string (dev-playground — lets the
/// playground author paste one <c>type="action-chips"</c> payload into a
/// <c>chat-transcript</c> and have the resolved-from-flat-strings step
/// happen inside the component).
/// </para>
/// </summary>
public class ActionChips : ComponentBase
{
    /// <summary>
    /// Added on every render, including renders with no chips.
    /// </summary>
    private const string ChipStyles =
        "<style>\n    .tl-action-chips {\n        display: flex;\n        flex-wrap: wrap;\n        gap: 6px;\n        margin: 8px 0 4px 0;\n    }\n\n" +
        "    .tl-action-chip {\n        background: #f8f9fa;\n        border: 1px solid #ced4da;\n        border-radius: 999px;\n        padding: 4px 14px;\n        font-size: 0.85rem;\n        line-height: 1.3;\n        cursor: pointer;\n        transition: background-color 0.1s ease, border-color 0.1s ease;\n    }\n\n" +
        "    .tl-action-chip:hover {\n        background: #e2e6ea;\n        border-color: #0d6efd;\n        color: #0d6efd;\n    }\n\n" +
        "    .tl-action-chip:active {\n        transform: translateY(1px);\n    }\n</style>";

    /// <summary>
    /// Used in place of Json whenever it holds at least one item.
    /// </summary>
    [Parameter] public IReadOnlyList<ContentActionChoice>? Choices { get; set; }
    [Parameter] public string? Json { get; set; }
    [Parameter] public EventCallback<string> OnChipClicked { get; set; }

    /// <summary>
    /// Set only by OnParametersSet; when it is null or empty, no chip container is rendered.
    /// </summary>
    private IReadOnlyList<ContentActionChoice>? _resolved;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_resolved is { Count: > 0 })
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tl-action-chips");
            builder.AddAttribute(2, "role", "group");
            foreach (var choice in _resolved)
            {
                builder.OpenElement(3, "button");
                builder.AddAttribute(4, "class", "tl-action-chip");
                builder.AddAttribute(5, "type", "button");
                // Each lambda captures its own loop item, so a chip sends its own Value, which can
                // differ from the Label it shows.
                builder.AddAttribute(6, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnChipClicked.InvokeAsync(choice.Value)));
                // The default action and bubbling of the click are suppressed, so an onclick
                // handler on an enclosing element does not also run.
                builder.AddEventPreventDefaultAttribute(7, "onclick", true);
                builder.AddEventStopPropagationAttribute(8, "onclick", true);
                builder.AddAttribute(9, "title", "Send as next message");
                builder.AddContent(10, choice.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(11, ChipStyles);
    }

    /// <summary>
    /// Choices wins whenever it is non-empty; Json is parsed only as the fallback.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Choices is { Count: > 0 })
        {
            _resolved = Choices;
            return;
        }

        // A null Json becomes an empty string, which ParseChoices turns into null.
        var parsed = ParseChoices(Json ?? "");
        // Each parsed string serves as both label and value. For example, ["Yes", 2] gives two
        // chips that show and send "Yes" and "2".
        _resolved = parsed?.Select(l => new ContentActionChoice(l, l)).ToList();
    }

    /// <summary>
    /// Accepts either an object with a "choices" property or a bare array. Any other shape, bad
    /// JSON or no usable items gives null.
    /// </summary>
    private static List<string>? ParseChoices(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            JsonElement arr;
            // An object without "choices" fails both branches and returns null.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("choices", out var ch)) arr = ch;
            else if (root.ValueKind == JsonValueKind.Array) arr = root;
            else return null;

            // Catches a "choices" property that is not an array, such as {"choices":"x"}.
            if (arr.ValueKind != JsonValueKind.Array) return null;
            var list = new List<string>(arr.GetArrayLength());
            foreach (var item in arr.EnumerateArray())
            {
                // Strings and numbers become labels, with numbers keeping their raw JSON text.
                // Booleans, nulls, objects and nested arrays are skipped.
                var label = item.ValueKind switch
                {
                    JsonValueKind.String => item.GetString(),
                    JsonValueKind.Number => item.ToString(),
                    _ => null
                };
                // For example, [" A ", "  ", true] yields just ["A"].
                if (!string.IsNullOrWhiteSpace(label)) list.Add(label.Trim());
            }
            return list.Count == 0 ? null : list;
        }
        catch (JsonException)
        {
            // Malformed JSON leaves no chips instead of letting the exception escape
            // OnParametersSet.
            return null;
        }
    }
}
