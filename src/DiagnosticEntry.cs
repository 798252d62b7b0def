/*
 * Turns one received event type and its JSON payload into an immutable diagnostics row.
 * FromEnvelope pretty-prints the payload, asks SummarizeFromEnvelope for a severity, a one-line
 * summary and any tool name and id, then appends an estimated cost for iteration or turn
 * completion when pricing is supplied. The property readers are lenient: missing, mistyped or
 * non-object input gives null or zero rather than an exception. IsExpanded is the only settable
 * state, flipped by the panel after construction.
 */
using System;
using System.Text.Json;
using Sailor.AI.EmbeddedChat.Contracts.Chat;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// In-memory record of a single SignalR event the embedded widget received over the live turn.
/// Rendered in the collapsible diagnostics section under each assistant bubble
/// (devs need to see what the widget actually saw, not just a summary).
/// </summary>
/// <remarks>
/// The <see cref="FullPayloadJson"/> captures the event payload as the source-of-truth
/// <see cref="JsonElement"/> (i.e. whatever the server wrote to the wire, camelCase preserved).
/// We re-serialize the element with <see cref="JsonSerializerOptions.WriteIndented"/> for the
/// expandable <c>&lt;pre&gt;</c> block so widget developers can copy-paste into a diagnosis pass.
/// Nothing is redacted.
/// </remarks>
public sealed record DiagnosticEntry(
    DateTime At,
    string Type,
    DiagnosticSeverity Severity,
    string Summary,
    string FullPayloadJson,
    string? ToolName = null,
    string? ToolUseId = null)
{
    /// <summary>
    /// Shared by every call; WriteIndented gives the multi-line form stored in FullPayloadJson.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Whether the per-row inline payload is expanded. Stored on the record so the panel can toggle
    /// a single entry's expansion without rebuilding the surrounding list reference.
    /// </summary>
    public bool IsExpanded { get; set; }

    /// <summary>
    /// Builds a diagnostic entry from the wire envelope shape the server writes:
    /// <c>{ "type": "&lt;wire-name&gt;", "payload": { camelCase PascalCase mix } }</c>.
    /// Unknown event types fall through to a generic one-liner.
    /// </summary>
    public static DiagnosticEntry FromEnvelope(string eventType, JsonElement payload, ModelPricingDto? pricing = null)
    {
        // Holds the indented JSON when serialization succeeds, otherwise the element's raw text as
        // received.
        string payloadJson;
        try
        {
            payloadJson = JsonSerializer.Serialize(payload, PrettyJson);
        }
        catch
        {
            // Should not happen — payload is already a JsonElement — but keep a defensive fallback
            // so a malformed envelope never crashes the diagnostics surface.
            payloadJson = payload.GetRawText();
        }

        // The summary is built first, so any cost text always lands at its end.
        var (severity, summary, toolName, toolUseId) = SummarizeFromEnvelope(eventType, payload);

        // Append estimated cost for IterationCompletedEvent and TurnCompletedEvent rows.
        // TurnCompletedEvent aggregates all iterations, so its estimate covers the whole turn.
        if (pricing is not null && (eventType == "IterationCompletedEvent" || eventType == "TurnCompletedEvent"))
        {
            // Token counts come from TryGetInt, so absent, non-numeric or out-of-range values
            // count as zero here.
            var (inputTokens, outputTokens, cachedInputTokens) = ReadTokens(payload);
            // Cached tokens alone do not trigger an estimate; at least one of input or output must
            // be positive.
            if (inputTokens > 0 || outputTokens > 0)
            {
                var iterCostUsd = TokenUsageSnapshot.EstimateIterationCostUsd(
                    inputTokens, outputTokens, cachedInputTokens, pricing);

                // Only a positive estimate is shown, so a zero result leaves the summary
                // unchanged.
                if (iterCostUsd > 0m)
                {
                    // For example "iteration 2 done · in 1200, out 300" becomes "iteration 2 done
                    // · in 1200, out 300 · ~$0.0042".
                    summary = summary + " · ~" + FormatCompactCost(iterCostUsd);
                }
            }
        }

        // At is stamped when the entry is built, not taken from the payload.
        return new DiagnosticEntry(
            At: DateTime.UtcNow,
            Type: eventType,
            Severity: severity,
            Summary: summary,
            FullPayloadJson: payloadJson,
            ToolName: toolName,
            ToolUseId: toolUseId);
    }

    /// <summary>
    /// A non-object payload yields all zeros, which FromEnvelope then treats as no usage.
    /// </summary>
    private static (int inputTokens, int outputTokens, int cachedInputTokens) ReadTokens(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return (0, 0, 0);
        }

        var inputTokens = TryGetInt(payload, "inputTokens");
        var outputTokens = TryGetInt(payload, "outputTokens");
        var cachedInputTokens = TryGetInt(payload, "cachedInputTokens");
        return (inputTokens, outputTokens, cachedInputTokens);
    }

    /// <summary>
    /// Checks only the exact name, with no PascalCase retry as in TryGetString; fractional numbers
    /// or numbers beyond Int32 give 0. Callers must pass an object, since TryGetProperty throws on
    /// other kinds; ReadTokens checks this first.
    /// </summary>
    private static int TryGetInt(JsonElement payload, string camelCase)
    {
        if (payload.TryGetProperty(camelCase, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out var value))
        {
            return value;
        }

        return 0;
    }

    /// <summary>
    /// Fewer digits as the amount grows: 0.0042 shows "$0.0042", 0.25 shows "$0.250", 1.5 shows
    /// "$1.50".
    /// </summary>
    private static string FormatCompactCost(decimal usd) => usd switch
    {
        < 0.01m => $"${usd:0.0000}",
        < 1.00m => $"${usd:0.000}",
        _ => $"${usd:0.00}",
    };

    /// <summary>
    /// Tool name and id are read once up front; the iteration, turn and failure cases discard them
    /// and return null.
    /// </summary>
    private static (DiagnosticSeverity Severity, string Summary, string? ToolName, string? ToolUseId) SummarizeFromEnvelope(
        string eventType,
        JsonElement payload)
    {
        var toolName = TryGetString(payload, "toolName");
        var toolUseId = TryGetString(payload, "toolUseId");

        // Event types are matched as exact, case-sensitive strings; anything else reaches the
        // default branch.
        switch (eventType)
        {
            case "IterationStartedEvent":
                return (DiagnosticSeverity.Info,
                    "iteration " + (TryGetString(payload, "iteration") ?? "?"),
                    null,
                    null);

            case "IterationCompletedEvent":
            {
                var iter = TryGetString(payload, "iteration") ?? "?";
                var stopReason = TryGetString(payload, "stopReason");
                // Counts are read as strings so numbers appear exactly as written on the wire.
                var inT = TryGetString(payload, "inputTokens");
                var outT = TryGetString(payload, "outputTokens");
                var cacheT = TryGetString(payload, "cachedInputTokens");
                var s = "iteration " + iter + " done";
                if (!string.IsNullOrEmpty(stopReason))
                {
                    s += " · " + stopReason;
                }
                if (inT is not null || outT is not null)
                {
                    s += " · in " + (inT ?? "?") + ", out " + (outT ?? "?");
                    // The cached count is shown only when present, non-empty and not "0".
                    if (!string.IsNullOrEmpty(cacheT) && cacheT != "0")
                    {
                        s += ", cached " + cacheT;
                    }
                }
                return (DiagnosticSeverity.Info, s, null, null);
            }

            case "TextDeltaEvent":
            {
                var text = TryGetString(payload, "text") ?? string.Empty;
                return (DiagnosticSeverity.Info, Truncate(text, 80), null, null);
            }

            case "ToolUseStartedEvent":
            {
                // Truncated raw preview of the arguments when the payload carries them.
                var preview = "";
                // Any present value other than null, including objects and arrays, becomes a raw
                // JSON preview cut to 60 characters.
                if (payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("arguments", out var args)
                    && args.ValueKind != JsonValueKind.Null
                    && args.ValueKind != JsonValueKind.Undefined)
                {
                    preview = " args=" + Truncate(args.GetRawText(), 60);
                }
                return (DiagnosticSeverity.Info, "→ " + (toolName ?? "(tool)") + preview, toolName, toolUseId);
            }

            case "ToolUseCompletedEvent":
            {
                // A missing or non-boolean isError counts as success, giving the check glyph and
                // Info severity.
                var isError = TryGetBool(payload, "isError") ?? false;
                var preview = TryGetString(payload, "preview") ?? string.Empty;
                var glyph = isError ? "✗" : "✓";
                var sev = isError ? DiagnosticSeverity.Error : DiagnosticSeverity.Info;
                return (sev, $"{glyph} {toolName ?? "(tool)"} — {Truncate(preview, 80)}", toolName, toolUseId);
            }

            case "ToolProgressEvent":
            {
                // Show total + message in the compact summary.
                var progress = TryGetString(payload, "progress");
                var total = TryGetString(payload, "total");
                var message = TryGetString(payload, "message");
                // Trim drops the trailing space when message is null, so progress 3 of 10 for tool
                // search reads "search: 3/10".
                return (DiagnosticSeverity.Info,
                    $"{toolName ?? "(tool)"}: {progress ?? "?"}/{total ?? "?"} {message}".Trim(),
                    toolName,
                    toolUseId);
            }

            case "ToolUseLivePreviewEvent":
                return (DiagnosticSeverity.Info,
                    $"live preview: {TryGetString(payload, "kind") ?? "?"} ({TryGetString(payload, "sessionId") ?? ""})",
                    toolName,
                    toolUseId);

            case "FormOpenedEvent":
                // Warning severity marks the point where the turn waits on the user.
                return (DiagnosticSeverity.Warning, "form opened — turn paused", toolName, toolUseId);

            case "FormSubmittedEvent":
                return (DiagnosticSeverity.Info, "form submitted", toolName, toolUseId);

            case "FormCancelledEvent":
                return (DiagnosticSeverity.Warning, "form cancelled", toolName, toolUseId);

            case "TurnCompletedEvent":
            {
                var iters = TryGetString(payload, "iterations") ?? "?";
                var inTotal = TryGetString(payload, "inputTokens");
                var outTotal = TryGetString(payload, "outputTokens");
                var cacheT = TryGetString(payload, "cachedInputTokens");
                // Mirrors the iteration summary but labels the counts as totals, e.g. "turn done ·
                // 4 iterations · total in 5000, out 900".
                var s = "turn done · " + iters + " iterations";
                if (inTotal is not null || outTotal is not null)
                {
                    s += " · total in " + (inTotal ?? "?") + ", out " + (outTotal ?? "?");
                    if (!string.IsNullOrEmpty(cacheT) && cacheT != "0")
                    {
                        s += ", cached " + cacheT;
                    }
                }
                return (DiagnosticSeverity.Info, s, null, null);
            }

            case "TurnFailedEvent":
                // The server's reason replaces the summary entirely; "turn failed" is used only
                // when no reason is readable.
                return (DiagnosticSeverity.Error,
                    TryGetString(payload, "reason") ?? "turn failed",
                    null,
                    null);

            case "MaxIterationsExceededEvent":
                return (DiagnosticSeverity.Error,
                    "max iterations: " + (TryGetString(payload, "iterations") ?? "?"),
                    null,
                    null);

            default:
                // Unknown types keep any tool name and id but get a dash as summary.
                return (DiagnosticSeverity.Info, "—", toolName, toolUseId);
        }
    }

    /// <summary>
    /// Tries the exact name, then the name with its first letter upper-cased, e.g. "toolName" then
    /// "ToolName". Numbers come back as raw text, booleans as "true" or "false"; objects, arrays
    /// and null give null.
    /// </summary>
    private static string? TryGetString(JsonElement payload, string camelCase)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!payload.TryGetProperty(camelCase, out var element) &&
            !payload.TryGetProperty(char.ToUpperInvariant(camelCase[0]) + camelCase[1..], out element))
        {
            return null;
        }

        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// Same two-name lookup as TryGetString, but only JSON true or false count; a string "true"
    /// gives null.
    /// </summary>
    private static bool? TryGetBool(JsonElement payload, string camelCase)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!payload.TryGetProperty(camelCase, out var element) &&
            !payload.TryGetProperty(char.ToUpperInvariant(camelCase[0]) + camelCase[1..], out element))
        {
            return null;
        }

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// Null and empty both yield an empty string, so callers never need their own null check.
    /// </summary>
    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        // The cut happens before line endings become spaces: a 100-character text with max 80
        // keeps its first 80 characters plus "…".
        return s.Length <= max ? s.ReplaceLineEndings(" ") : s[..max].ReplaceLineEndings(" ") + "…";
    }
}
