using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Content;

namespace Sailor.AI.EmbeddedChat;


/// <summary>View-model for one transcript turn (draws on DTO + live stream).</summary>
public sealed class TurnViewModel
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public Guid? Id { get; set; }
    public int TurnIndex { get; set; }
    public List<ToolImageRef> Images { get; } = [];

    /// <summary>Document (non-image) file refs surfaced via a tool's FileResult channel.</summary>
    public List<ToolFileRef> Files { get; } = [];

    /// <summary>
    /// Inline VML card state. Populated for the YamState{Confirm,Apply}Tool slot turn
    /// when the rich result JSON is present in <c>ToolUseCompletedEvent.ResultJson</c> — at that
    /// point the raw JSON payload is parsed into typed slices by
    /// <see cref="MutationReviewCardState.TryParse"/>. Stays null on every other tool slot.
    /// </summary>
    public MutationReviewCardState MutationReview { get; set; }

    /// <summary>
    /// Reasoning trace of this turn (assistant only, null when absent). Populated from
    /// <see cref="ChatTurnDto.Reasoning"/> on transcript load and from live thinking-delta
    /// accumulation. The renderer draws it above the response text in a collapsible block.
    /// </summary>
    public string Reasoning { get; set; }

    // v0.3 tool slot — populated when role == "assistant" with a non-null ToolUseId.
    // Empty for ordinary user/assistant message rows.
    public string ToolUseId { get; set; }
    public string ToolName { get; set; }
    public bool IsError { get; set; }
    public bool IsStreaming { get; set; }

    // v0.4 slot-contract fields — async tool value ("answer now, deliver later").
    // null when the assistant row is a regular message (ToolUseId is null), or on a pre-v0.4
    // transcript. For a v0.4 tool slot: ToolStatus is ALWAYS set explicitly
    // (Done/Running/Error, never the legacy-derived null). ToolResultPreview is the
    // latest result preview (placeholder when Running, real result when Done/Error).
    // LatestProgress drives the per-slot progress bar when the tool emits progress notifications.
    public ToolUseStatus? ToolStatus { get; set; }
    public string ToolResultPreview { get; set; }
    public ToolProgressSnapshot LatestProgress { get; set; }

    /// <summary>
    /// v0.4 extension point: the tool's own UI, rendered INSIDE the slot under the
    /// status/progress/result rows when the tool supplies one (the tool owns its display; the
    /// framework renders it). Never cached — same instance reused, host gets the same
    /// descriptor on re-render. Null when the tool opts out.
    /// </summary>
    public RenderFragment ExtensionContent { get; set; }

    /// <summary>
    /// Ordered content blocks of this turn, mapped from <see cref="ChatTurnDto.Blocks"/> (null
    /// when absent — pre-v0.3 rows keep the Content string). Consumed by the renderer
    /// (<c>ChatBlockView</c>) and the resume-continue transcript mapping
    /// (<see cref="Sailor.AI.EmbeddedChat.Services.ChatShellService.MapTranscript"/>).
    /// </summary>
    public IReadOnlyList<ContentBlock> Blocks { get; set; }

    /// <summary>Parsed tool arguments of a tool slot (null when absent or not valid JSON).</summary>
    public JsonElement? ToolArguments { get; set; }

    /// <summary>Whether the tool arguments were cut short.</summary>
    public bool ToolArgumentsTruncated { get; set; }

    /// <summary>
    /// Maps a stored turn only. State that arrives from the live stream (Images, Files,
    /// MutationReview, Reasoning, LatestProgress, ExtensionContent) is left at its defaults.
    /// </summary>
    public static TurnViewModel FromDto(ChatTurnDto t, bool? effectiveIsError = null)
    {
        // A non-null effectiveIsError overrides the stored flag, and the result drives both
        // IsError and ToolStatus. When it is null, the stored flag is kept.
        var errored = effectiveIsError ?? t.IsError;
        // A tool slot needs Role to be exactly "assistant" and a non-empty ToolUseId. A null
        // ToolUseId fails the length pattern, so the row counts as a plain message.
        var isToolSlot = t is { Role: "assistant", ToolUseId.Length: > 0 };

        // Parse the tool arguments once at the boundary — the rest of the chat-shell assumes a
        // live JsonElement (or null). null/empty string → null; invalid JSON → null.
        JsonElement? args = null;
        // On a tool slot, Content holds the argument JSON. Plain rows skip parsing and keep
        // ToolArguments null.
        if (isToolSlot && !string.IsNullOrEmpty(t.Content))
        {
            try
            {
                using var doc = JsonDocument.Parse(t.Content);
                // Clone is required because the document is disposed when the using scope ends,
                // and its root element can't be read after that.
                args = doc.RootElement.Clone();
            }
            // Malformed content is expected here — leave args null.
            catch (JsonException) { }
        }

        // Blocks are decoded only for plain assistant messages, so tool slots and user rows
        // get null even when the stored turn has blocks. A stored turn's ToolStatus is only
        // ever Done or Error, never Running. Truncation is always reported as false here.
        return new TurnViewModel
        {
            Id = t.Id,
            TurnIndex = t.TurnIndex,
            Role = t.Role,
            Content = t.Content,
            Blocks = t.Role == "assistant" && string.IsNullOrEmpty(t.ToolUseId) ? t.Blocks is { } rawBlocks ? ContentBlockCodec.ReadBlocks(rawBlocks) : null : null,
            ToolUseId = t.ToolUseId,
            ToolName = t.ToolName,
            IsError = errored,
            ToolStatus = isToolSlot ? errored ? ToolUseStatus.Error : ToolUseStatus.Done : null,
            ToolArguments = args,
            ToolArgumentsTruncated = false
        };
    }
}
