using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using System.Globalization;
using System.Text.Json;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Renders a collect_input_form tool call's schema as form controls and emits the
/// submission back to the orchestrator. Field values are stored in a mutable dictionary
/// keyed by field name; the OnSubmit callback fires with the snapshot once the user
/// presses Submit, and the OnCancel callback fires if they hit Cancel.
/// </summary>
public class FormRenderer : ComponentBase
{
    /// <summary>
    /// Raw JSON form schema as the LLM emitted it. Parsed defensively — a malformed
    /// schema yields an error banner rather than throwing in OnParametersSet, so the
    /// rest of the chat surface keeps rendering even if one tool_use blew up.
    /// </summary>
    [Parameter, EditorRequired] public JsonElement? Schema { get; set; }

    /// <summary>tool_use_id from the triggering message — used to match submission to call.</summary>
    [Parameter, EditorRequired] public string ToolUseId { get; set; } = string.Empty;

    /// <summary>Fired with the filled-in form data once the user clicks Submit.</summary>
    [Parameter] public EventCallback<FormSubmission> OnSubmit { get; set; }

    /// <summary>Fired with the ToolUseId when the user clicks Cancel; lets the host post a "dismissed" reply.</summary>
    [Parameter] public EventCallback<string> OnCancel { get; set; }

    /// <summary>
    /// Ordinal comparer, so field names that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);
    private FormSchema? _parsedSchema;
    private bool _submitting;
    private string? _lastSchemaRaw;
    private string? _lastToolUseId;

    // Without PropertyNameCaseInsensitive the camelCase the LLM emits (`fields`, `prefill`,
    // `submitLabel`, `helpText`) doesn't map onto the PascalCase properties on
    // FormSchema/FormField, and every property lands at its default value.
    private static readonly JsonSerializerOptions SchemaJsonOptions = new() { PropertyNameCaseInsensitive = true };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-renderer");
        // A null Schema also lands here. On a first pass with no schema attached, the parse-failed
        // banner shows until the schema arrives.
        if (_parsedSchema is null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-renderer-error");
            builder.AddMarkupContent(4, "\n            Form rendering failed — schema could not be parsed.\n            ");
            builder.OpenElement(5, "small");
            builder.AddContent(6, "tool_use_id: ");
            builder.OpenElement(7, "code");
            builder.AddContent(8, ToolUseId);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_parsedSchema.Fields is null || _parsedSchema.Fields.Count == 0)
        {
            builder.AddMarkupContent(9, "<div class=\"form-renderer-empty\">\n            Form has no fields. Nothing to submit.\n        </div>");
        }
        else
        {
            builder.OpenElement(10, "form");
            builder.AddAttribute(11, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmitInternal));
            builder.AddEventPreventDefaultAttribute(12, "onsubmit", true);
            foreach (var field in _parsedSchema.Fields)
            {
                // The label's "for" and the control's id both come from FieldId, so they must stay
                // in step.
                var id = FieldId(field.Name);
                // Values are shown as invariant text, the form a number input takes. A prefilled
                // number arrives as a double and a prefilled boolean shows as "True" or "False".
                var value = _values.TryGetValue(field.Name, out var current)
                    ? Convert.ToString(current, CultureInfo.InvariantCulture) ?? string.Empty
                    : string.Empty;

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "form-field");
                builder.OpenElement(15, "label");
                builder.AddAttribute(16, "for", id);
                builder.AddContent(17, field.Label);
                if (field.Required)
                {
                    builder.AddMarkupContent(18, "<span class=\"required-marker\">*</span>");
                }
                builder.CloseElement();

                // Field types without a case of their own, including Text, fall to the plain text
                // input.
                switch (field.Type)
                {
                    case FormFieldType.Textarea:
                        builder.OpenElement(19, "textarea");
                        builder.AddAttribute(20, "id", id);
                        builder.AddAttribute(21, "class", "form-control");
                        builder.AddAttribute(22, "rows", "4");
                        builder.AddAttribute(23, "required", field.Required);
                        builder.AddAttribute(24, "placeholder", field.Placeholder);
                        builder.AddAttribute(25, "value", value);
                        // Blazor's onchange follows the DOM change event, so the value is stored
                        // when the edit is committed, not on each keystroke.
                        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = e.Value?.ToString(); }));
                        builder.CloseElement();
                        break;
                    case FormFieldType.Number:
                        builder.OpenElement(27, "input");
                        builder.AddAttribute(28, "id", id);
                        builder.AddAttribute(29, "type", "number");
                        builder.AddAttribute(30, "class", "form-control");
                        builder.AddAttribute(31, "required", field.Required);
                        builder.AddAttribute(32, "placeholder", field.Placeholder);
                        builder.AddAttribute(33, "value", value);
                        builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = ParseNumber(e.Value); }));
                        builder.CloseElement();
                        break;
                    case FormFieldType.Email:
                        builder.OpenElement(35, "input");
                        builder.AddAttribute(36, "id", id);
                        builder.AddAttribute(37, "type", "email");
                        builder.AddAttribute(38, "class", "form-control");
                        builder.AddAttribute(39, "required", field.Required);
                        builder.AddAttribute(40, "placeholder", field.Placeholder);
                        builder.AddAttribute(41, "value", value);
                        builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = e.Value?.ToString(); }));
                        builder.CloseElement();
                        break;
                    case FormFieldType.Date:
                        builder.OpenElement(43, "input");
                        builder.AddAttribute(44, "id", id);
                        builder.AddAttribute(45, "type", "date");
                        builder.AddAttribute(46, "class", "form-control");
                        builder.AddAttribute(47, "required", field.Required);
                        builder.AddAttribute(48, "value", value);
                        builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = e.Value?.ToString(); }));
                        builder.CloseElement();
                        break;
                    case FormFieldType.DateTime:
                        builder.OpenElement(50, "input");
                        builder.AddAttribute(51, "id", id);
                        builder.AddAttribute(52, "type", "datetime-local");
                        builder.AddAttribute(53, "class", "form-control");
                        builder.AddAttribute(54, "required", field.Required);
                        builder.AddAttribute(55, "value", value);
                        builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = e.Value?.ToString(); }));
                        builder.CloseElement();
                        break;
                    case FormFieldType.Select:
                        builder.OpenElement(57, "select");
                        builder.AddAttribute(58, "id", id);
                        builder.AddAttribute(59, "class", "form-control");
                        builder.AddAttribute(60, "required", field.Required);
                        builder.AddAttribute(61, "value", value);
                        builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = e.Value?.ToString(); }));
                        builder.OpenElement(63, "option");
                        // The empty-valued first option makes a required select reject the
                        // placeholder choice.
                        builder.AddAttribute(64, "value");
                        builder.AddContent(65, field.Placeholder ?? "Select…");
                        builder.CloseElement();
                        if (field.Options is not null)
                        {
                            foreach (var option in field.Options)
                            {
                                builder.OpenElement(66, "option");
                                builder.AddAttribute(67, "value", option);
                                // Selection is also set per option by exact string match against
                                // the stored value.
                                builder.AddAttribute(68, "selected", value == option);
                                builder.AddContent(69, option);
                                builder.CloseElement();
                            }
                        }
                        builder.CloseElement();
                        break;
                    case FormFieldType.File:
                        // No control is rendered, so the field's entry in _values keeps its
                        // prefill, or null, and is submitted as is.
                        builder.AddMarkupContent(70, "<div class=\"form-field-stub\">\n                                File upload not yet wired for the tool-loop chat page (see issue #118).\n                                Use a regular text field for now or attach via the legacy uploader.\n                            </div>");
                        break;
                    case FormFieldType.Text:
                    default:
                        builder.OpenElement(71, "input");
                        builder.AddAttribute(72, "id", id);
                        builder.AddAttribute(73, "type", "text");
                        builder.AddAttribute(74, "class", "form-control");
                        builder.AddAttribute(75, "required", field.Required);
                        builder.AddAttribute(76, "placeholder", field.Placeholder);
                        builder.AddAttribute(77, "value", value);
                        builder.AddAttribute(78, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => { _values[field.Name] = e.Value?.ToString(); }));
                        builder.CloseElement();
                        break;
                }

                if (!string.IsNullOrWhiteSpace(field.HelpText))
                {
                    builder.OpenElement(79, "small");
                    builder.AddAttribute(80, "class", "form-field-help");
                    builder.AddContent(81, field.HelpText);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "form-actions");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "submit");
            builder.AddAttribute(86, "class", "btn btn-primary");
            // Both buttons stay disabled while a submit or cancel callback is awaited.
            builder.AddAttribute(87, "disabled", _submitting);
            builder.AddContent(88, _parsedSchema.SubmitLabel ?? "Submit");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                ");
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            builder.AddAttribute(92, "class", "btn btn-secondary");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancelInternal));
            builder.AddAttribute(94, "disabled", _submitting);
            builder.AddMarkupContent(95, "\n                    Cancel\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The host may deliver the tool_use message in two passes — first with
        // `schema = null`, then with the schema attached — so re-parse and repopulate
        // values whenever either input changes.
        var rawText = Schema is { } r ? r.GetRawText() : null;
        // Compare raw JSON text, not the JsonElement, so re-delivering an identical schema for the
        // same call keeps the user's edits instead of resetting them.
        if (rawText == _lastSchemaRaw && ToolUseId == _lastToolUseId) return;
        _lastSchemaRaw = rawText;
        _lastToolUseId = ToolUseId;

        _parsedSchema = TryParseSchema(Schema);
        // Clear before seeding so values from a previous schema never leak into the new form.
        _values.Clear();
        if (_parsedSchema?.Fields is not null)
        {
            // Seed pre-fill before the first render so the form paints with the
            // already-known defaults rather than flashing blank and then filling.
            foreach (var field in _parsedSchema.Fields)
            {
                // Every field gets a key, null when there is no prefill, so the submission always
                // lists every field. A duplicated field name keeps the later field's prefill.
                _values[field.Name] = ResolvePrefill(field, _parsedSchema.Prefill);
            }
        }
    }

    private static FormSchema? TryParseSchema(JsonElement? raw)
    {
        // A missing schema, and a JSON null literal (Deserialize returns null), both give null and
        // so the error banner.
        if (raw is not { } element) return null;
        try
        {
            return JsonSerializer.Deserialize<FormSchema>(
                element, SchemaJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static object? ResolvePrefill(FormField field, JsonElement? prefill)
    {
        // Prefill is used only when it is a JSON object. Any other kind leaves every field empty.
        if (prefill is not { ValueKind: JsonValueKind.Object } obj) return null;
        if (!obj.TryGetProperty(field.Name, out var v)) return null;
        // Arrays and objects are kept as their raw JSON text. A number that doesn't fit a double
        // gives null.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.TryGetDouble(out var d) ? d : null,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => v.GetRawText(),
        };
    }

    private async Task HandleSubmitInternal()
    {
        // Ignores a second submit or a cancel while a callback is still awaited, so the host sees
        // one outcome per click.
        if (_submitting) return;
        _submitting = true;
        try
        {
            // A copy is sent so later edits to the form don't change the snapshot the host
            // received.
            await OnSubmit.InvokeAsync(new FormSubmission(ToolUseId,
                new Dictionary<string, object?>(_values)));
        }
        finally { _submitting = false; }
    }

    private async Task HandleCancelInternal()
    {
        if (_submitting) return;
        _submitting = true;
        try
        {
            await OnCancel.InvokeAsync(ToolUseId);
        }
        finally { _submitting = false; }
    }

    private static string FieldId(string name) => $"form-field-{name}";

    private static object? ParseNumber(object? raw)
    {
        if (raw is null) return null;
        var s = raw.ToString();
        if (string.IsNullOrEmpty(s)) return null;
        // The browser sends a number input's value as invariant text ("2.5") whatever the server's
        // culture. Text that doesn't parse is kept as a string rather than dropped.
        return double.TryParse(s, CultureInfo.InvariantCulture, out var d)
            ? d
            : s;
    }

    /// <summary>
    /// Payload fired to the host when the user submits — host is expected to serialise
    /// the values back into a tool_result and resume the orchestrator loop.
    /// </summary>
    public sealed record FormSubmission(string ToolUseId, Dictionary<string, object?> Values);
}
