using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Text.Json;

namespace Sailor.AI.EmbeddedChat
{
    /// <summary>
    /// Inline tool-use status chip — rendered between assistant turns when
    /// the assistant invokes a tool, with status reflecting the running
    /// tool result. Collapsed by default; click to expand and reveal the
    /// arguments + result preview.
    /// </summary>
    public class ToolUseChip : ComponentBase
    {
        /// <summary>
        /// Component-local, so it survives parent re-renders only while this instance is kept,
        /// which Timeline's SetKey on the turn provides.
        /// </summary>
        private bool _expanded;

        /// <summary>Tool's MCP name.</summary>
        [Parameter, EditorRequired] public string ToolName { get; set; } = "";

        /// <summary>
        /// Lifecycle status. <see cref="ToolUseStatus.Running"/> renders an
        /// animated indicator, <see cref="ToolUseStatus.Done"/> shows a
        /// success mark, <see cref="ToolUseStatus.Error"/> a warning,
        /// <c>null</c> means the status hasn't been wired up yet.
        /// </summary>
        [Parameter] public ToolUseStatus? Status { get; set; }

        /// <summary>
        /// Truncated preview of the tool's result text, shown when the
        /// chip is expanded.
        /// </summary>
        [Parameter] public string? ResultPreview { get; set; }

        /// <summary>Set when the tool's result body is an error string.</summary>
        [Parameter] public bool IsError { get; set; }

        /// <summary>
        /// Latest progress frame the host emitted for this call. Updates in
        /// place as new frames arrive, so a running tool stays visually
        /// alive in the timeline (bar fills, message swaps). Null when the
        /// host hasn't emitted any progress yet.
        /// </summary>
        [Parameter] public ToolProgressSnapshot? Progress { get; set; }

        /// <summary>
        /// Parsed <c>tool_use.input</c> object — when expanded, the chip
        /// renders a labelled "Arguments" block above the result preview
        /// showing what the model actually sent. Null when the input
        /// couldn't be parsed (or hasn't been emitted yet).
        /// </summary>
        [Parameter] public JsonElement? Arguments { get; set; }

        /// <summary>
        /// True when the args JSON had to be truncated for the bounded
        /// streaming payload. The chip shows a small "Truncated for
        /// streaming" hint directly under the args block so testers know
        /// the visible payload isn't complete.
        /// </summary>
        [Parameter] public bool ArgumentsTruncated { get; set; }

        /// <summary>Indented serializer options used by <see cref="PrettyArguments"/>.</summary>
        private static readonly JsonSerializerOptions PrettyOpts = new() { WriteIndented = true };

        private bool HasPreview => !string.IsNullOrWhiteSpace(ResultPreview);
        /// <summary>
        /// Excludes Undefined, the value of a default JsonElement, as well as JSON null.
        /// </summary>
        private bool HasArguments => Arguments is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null };
        /// <summary>
        /// Truncation alone counts as expandable; the args block then holds only the label and
        /// hint.
        /// </summary>
        private bool HasExpandableContent => HasPreview || HasArguments || ArgumentsTruncated;

        /// <inheritdoc/>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tl-tool-chip " + StatusClass());

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tl-tool-chip-header");
            // The whole header toggles, even when HasExpandableContent is false, in which case
            // expanding adds nothing visible.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "tl-tool-chip-icon");
            builder.AddContent(7, StatusIcon());
            builder.CloseElement();

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "tl-tool-chip-name");
            builder.AddContent(11, ToolName);
            builder.CloseElement();

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "tl-tool-chip-status");
            builder.AddContent(15, StatusLabel());
            builder.CloseElement();

            // The arrow appears only when expanding would reveal something.
            if (HasExpandableContent)
            {
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "tl-tool-chip-toggle");
                builder.AddContent(18, _expanded ? "▼" : "▶");
                builder.CloseElement();
            }

            builder.CloseElement();

            // Progress is ignored unless the status is Running, so a finished or failed call drops
            // its bar even if a frame is still set.
            if (Progress is { } progress && Status == ToolUseStatus.Running)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "tl-tool-chip-progress");

                // Total must be positive, which avoids dividing by zero; without it only the
                // message line shows.
                if (progress.Total is double total && total > 0d)
                {
                    // Clamped to 0–100 and truncated by the cast: 30 of 120 gives 25, 2 of 3 gives
                    // 66, and 150 of 100 gives 100.
                    var percent = (int)Math.Clamp(progress.Progress / total * 100d, 0d, 100d);
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "tl-tool-chip-progress-bar");
                    builder.AddAttribute(23, "role", "progressbar");
                    builder.AddAttribute(24, "aria-valuenow", percent);
                    builder.AddAttribute(25, "aria-valuemin", "0");
                    builder.AddAttribute(26, "aria-valuemax", "100");
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "tl-tool-chip-progress-fill");
                    builder.AddAttribute(29, "style", "width: " + percent.ToString() + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (!string.IsNullOrWhiteSpace(progress.Message))
                {
                    builder.OpenElement(30, "small");
                    builder.AddAttribute(31, "class", "tl-tool-chip-progress-text");
                    builder.AddContent(32, progress.Message);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            if (_expanded)
            {
                if (HasArguments || ArgumentsTruncated)
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "tl-tool-chip-args");
                    // Markup content here is fixed text only; values from the model go through
                    // AddContent, which encodes them.
                    builder.AddMarkupContent(35, "<div class=\"tl-tool-chip-args-label\">Arguments</div>");
                    if (HasArguments)
                    {
                        builder.OpenElement(36, "pre");
                        builder.AddAttribute(37, "class", "tl-tool-chip-args-body");
                        builder.AddContent(38, PrettyArguments());
                        builder.CloseElement();
                    }
                    if (ArgumentsTruncated)
                    {
                        builder.AddMarkupContent(39,
                            "<small class=\"tl-tool-chip-args-truncated\">Truncated for streaming. Open the chat detail to see the full args.</small>");
                    }
                    builder.CloseElement();
                }

                if (HasPreview)
                {
                    builder.AddMarkupContent(40, "<div class=\"tl-tool-chip-result-label\">Result</div>");
                    builder.OpenElement(41, "pre");
                    builder.AddAttribute(42, "class", "tl-tool-chip-result");
                    builder.AddContent(43, ResultPreview);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        private void ToggleExpanded() => _expanded = !_expanded;

        private string PrettyArguments()
        {
            // Falls back to raw text when the JsonElement can't be
            // re-serialized indented (unusual, but keeps the chip rendering
            // reasonably safe in the face of malformed inputs).
            if (Arguments is not { } args) return string.Empty;
            // Returns empty when Arguments is null, and the raw JSON text if indented
            // serialization throws.
            try
            {
                return JsonSerializer.Serialize(args, PrettyOpts);
            }
            catch
            {
                return args.GetRawText();
            }
        }

        /// <summary>
        /// Null, or any value outside the three states, maps to the unknown class, a bullet icon
        /// and an empty label.
        /// </summary>
        private string StatusClass() => Status switch
        {
            ToolUseStatus.Running => "tl-tool-running",
            ToolUseStatus.Done => "tl-tool-done",
            ToolUseStatus.Error => "tl-tool-error",
            _ => "tl-tool-unknown"
        };

        private string StatusIcon() => Status switch
        {
            ToolUseStatus.Running => "⏳",
            ToolUseStatus.Done => "✓",
            ToolUseStatus.Error => "✕",
            _ => "•"
        };

        private string StatusLabel() => Status switch
        {
            ToolUseStatus.Running => "running",
            ToolUseStatus.Done => "done",
            ToolUseStatus.Error => "failed",
            _ => ""
        };
    }
}
