using System.Text.Json;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Content;
using Sailor.AI.EmbeddedChat.Contracts.Events;
using Sailor.AI.Integration.Contracts.Mutations;


namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// In-memory client state for one open chat. Bound to the chat view's render cycle —
/// every state change calls <see cref="OnChanged"/> to force a re-render.
/// </summary>
/// <remarks>
/// Hydration rule of thumb: any value derived from <c>ChatDetailsDto</c> or <c>ChatEventDto</c>
/// (ToolStatus, IsComplete, IsError, ToolArguments*, Status, CostMicroUsd, etc.) MUST hydrate all
/// fields of its shape. SignalR events only carry incremental updates — without a hydration
/// pass each field reads as default-state on page refresh and the UI silently shows stale-looking
/// data even though the database has the truth.
/// </remarks>
public sealed class ChatViewModel
{
    public Guid ChatId { get; }
    public Guid InstanceId { get; }
    public string Title { get; private set; } = "";
    public int Status { get; private set; }
    public bool ShowReasoning { get; private set; }

    public List<TurnViewModel> Turns { get; } = new();
    /// <summary>
    /// The in-progress assistant draft. It sits outside Turns until FlushStreamingTurn commits it.
    /// </summary>
    public TurnViewModel? StreamingTurn { get; private set; }

    /// <summary>When non-null, an opened form is pending a user response.</summary>
    public string? OpenFormToolUseId { get; private set; }
    public JsonElement? OpenFormSchema { get; private set; }

    /// <summary>Set when a <see cref="ToolUseLivePreviewPayload"/> has popped the iframe overlay.
    /// Cleared when the user dismisses it via <see cref="DismissLivePreview"/>.</summary>
    public ActiveLivePreview? ActiveLivePreview { get; private set; }

    /// <summary>True between turn start and turn completion/failure — drives the spinner.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>True while at least one mutation's review card is awaiting accept/reject/undo, or
    /// while a resolution is in flight (<c>status == "executing"</c>). Composers combine this with
    /// the component's busy flag: while it's true, in-round tool calls are queued server-side and
    /// new top-level prompts are rejected. Derived from the shared mutation-review state rather
    /// than a separate gate flag — so it's always consistent with the review card itself.</summary>
    public bool ReviewOpen => Turns.Any(t =>
        t.MutationReview is { } r && (r.IsPending || r.Status == "executing"));

    /// <summary>Last user-visible error (network failure, server unavailable, ...).</summary>
    public string? LastError { get; private set; }

    /// <summary>Resolved LLM model name (e.g. "claude-sonnet-4-5"). Null until hydrated from
    /// the chat-detail DTO; persists across page refreshes.</summary>
    public string? Model { get; private set; }

    /// <summary>Model context window in tokens (e.g. 200_000). Null until hydrated.</summary>
    public int? ContextWindow { get; private set; }

    /// <summary>Cost rates snapshotted at session creation (persists across page refreshes).
    /// Null for sessions created before the snapshot was captured; the cost display falls
    /// back to live registry pricing in that case.</summary>
    public ModelPricingDto? Pricing { get; private set; }

    /// <summary>Cumulative token + call counts for this chat.</summary>
    public TokenUsageSnapshot Usage { get; private set; } = TokenUsageSnapshot.Empty;

    /// <summary>Rolling in-memory log of diagnostic events the drawer renders.</summary>
    public List<DiagnosticEntry> DiagnosticEvents { get; } = new();

    /// <summary>
    /// The ring keeps at most this many entries and trims the oldest first. For example, adding the
    /// 501st entry removes the entry at index 0.
    /// </summary>
    private const int DiagnosticBudget = 500;

    /// <summary>SignalR transport state. Components use it to render an "offline" badge and
    /// to gate input submission while disconnected.</summary>
    public ChatConnectionStatus Connection { get; private set; } = ChatConnectionStatus.Connecting;

    public void SetConnection(ChatConnectionStatus status)
    {
        // Skips the re-render when the transport state has not changed.
        if (Connection == status) return;
        Connection = status;
        Notify();
    }

    public event Action? OnChanged;

    /// <summary>Stable keys of non-turn extension UI blocks already rendered into the view
    /// model (see <see cref="MarkExtensionBlock"/>) — reset on every full rehydration.</summary>
    private readonly HashSet<string> _extensionKeys = new(StringComparer.Ordinal);

    /// <summary>Event types whose payloads are too voluminous for the diagnostic ring —
    /// the bounded budget would evict everything else after a few hundred deltas.</summary>
    private static readonly HashSet<string> NoisyEventTypes = new(StringComparer.Ordinal)
    {
        "TextDeltaEvent",
        "ToolProgressEvent",
        "ReasoningDeltaEvent",
    };

    public ChatViewModel(Guid chatId, Guid instanceId)
    {
        ChatId = chatId;
        InstanceId = instanceId;
    }

    private void Notify() => OnChanged?.Invoke();

    public void HydrateFromDetail(ChatDetailsDto detail)
    {
        Title = detail.Title;
        Status = detail.Status;
        ShowReasoning = detail.ShowReasoning;
        Turns.Clear();
        // Every snapshot is a full rebuild, so the extension-block dedup keys start empty here.
        _extensionKeys.Clear();

        // Record, per tool use, whether its last stored tool frame is an error (a handler threw),
        // so the failure state survives a reload. This is distinct from a successful call whose handler
        // returned `{ error, message }`: that case is *not* a frame error — it lives in the
        // result payload and is recovered by the preview path in `TurnViewModel.FromDto`.
        var toolErrorsByUseId = detail.Turns
            .Where(t => t.Role == "tool" && !string.IsNullOrEmpty(t.ToolUseId))
            .GroupBy(t => t.ToolUseId!)
            .ToDictionary(g => g.Key, g => g.Last().IsError);

        // An assistant tool-call frame takes the error state of the last tool frame with the same
        // id. Without any tool frames it keeps its own IsError.
        foreach (var t in detail.Turns)
        {
            // Frame-level error, replaced by the paired tool frames' state when there are any.
            var isError = t.IsError;
            if (t.Role == "assistant" && !string.IsNullOrEmpty(t.ToolUseId)
                && toolErrorsByUseId.TryGetValue(t.ToolUseId!, out var toolError))
            {
                isError = toolError;
            }
            Turns.Add(TurnViewModel.FromDto(t, isError));
        }

        // The snapshot is authoritative, so any live draft is discarded rather than merged.
        StreamingTurn = null;
        OpenFormToolUseId = detail.OpenFormToolUseId;
        OpenFormSchema = ParseSchema(detail.OpenFormSchemaJson);
        IsBusy = false;
        LastError = null;

        // Hydrate token + cost display from the snapshot the server returns alongside the turns.
        Usage = detail.TotalIterations > 0
            ? new TokenUsageSnapshot(
                detail.LastContextTokens,
                (int)detail.TotalInputTokens,
                (int)detail.TotalOutputTokens,
                (int)detail.TotalCachedInputTokens,
                detail.TotalIterations)
            : TokenUsageSnapshot.Empty;
        Model = detail.Model;
        ContextWindow = detail.ContextWindow;
        Pricing = detail.Pricing;

        // Must run after Turns is rebuilt, because UpsertMutationCard looks up the paired
        // assistant tool turn there. notify is false since a single Notify follows at the end.
        if (detail.PendingMutation is { } pending && TryCreateMutationCard(
                pending.OperationId,
                pending.ToolUseId,
                pending.Review,
                pending.Status,
                outcome: null,
                out var pendingCard))
        {
            UpsertMutationCard(pendingCard, notify: false);
            // Overrides the reset above. Only an in-flight resolution ("executing") shows the
            // spinner. A card still awaiting review leaves busy off, because the user is expected
            // to act.
            IsBusy = string.Equals(pending.Status, "executing", StringComparison.Ordinal);
        }

        Notify();
    }

    /// <summary>
    /// Adds the user's draft to the local transcript so the UI feels instant. The server
    /// publishes a `UserPromptEvent` shortly after, which is then de-duplicated against this
    /// optimistic copy by the SignalR handler.
    /// </summary>
    public TurnViewModel AppendOptimisticUserTurn(string content)
    {
        // The next index follows the last turn. For example, a last TurnIndex of 4 gives 5, and an
        // empty transcript gives 1.
        var turn = new TurnViewModel
        {
            Role = "user",
            Content = content,
            TurnIndex = Turns.Count == 0 ? 1 : Turns[^1].TurnIndex + 1,
        };
        Turns.Add(turn);
        IsBusy = true;
        LastError = null;
        Notify();
        return turn;
    }

    /// <summary>Removes an optimistic turn if the server's POST /messages call failed.</summary>
    public void RollbackOptimisticUserTurn(TurnViewModel turn)
    {
        // Removal is by reference. If the turn is already gone nothing is removed, but busy is
        // still cleared.
        Turns.Remove(turn);
        IsBusy = false;
        Notify();
    }

    public void SetError(string message)
    {
        LastError = message;
        IsBusy = false;
        // client_error entries are intentionally NOT filtered by NoisyEventTypes — the
        // drawer needs to surface network failures the server never sees.
        DiagnosticEvents.Add(new DiagnosticEntry(
            DateTime.UtcNow,
            "client_error",
            DiagnosticSeverity.Error,
            message,
            message));
        if (DiagnosticEvents.Count > DiagnosticBudget)
            DiagnosticEvents.RemoveRange(0, DiagnosticEvents.Count - DiagnosticBudget);
        Notify();
    }

    public void HandleIterationStarted(IterationStartedPayload _)
    {
        IsBusy = true;
        LastError = null;
        Notify();
    }

    public void HandleTextDelta(TextDeltaPayload p)
    {
        // Drop deltas for an already-cancelled turn: a partial `TextDeltaEvent` can land in the
        // SignalR queue after `MarkTurnCancelledAsync` has finalised the stored turn, and
        // appending here would render a second, truncated copy of that assistant turn.
        if (!IsBusy && StreamingTurn is null) return;

        // If there's no streaming turn yet, start one.
        if (StreamingTurn is null || StreamingTurn.Role != "assistant")
        {
            // The new turn takes the last committed index plus one, or 1 on an empty transcript.
            // It is not in Turns until FlushStreamingTurn adds it.
            StreamingTurn = new TurnViewModel
            {
                Role = "assistant",
                Content = string.Empty,
                TurnIndex = (Turns.Count == 0 ? 0 : Turns[^1].TurnIndex) + 1,
                IsStreaming = true,
            };
        }
        StreamingTurn.Content += p.Text;
        Notify();
    }

    public void HandleReasoningDelta(ReasoningDeltaPayload p)
    {
        // Same partial-delta guard as `HandleTextDelta`, so a reasoning delta landing
        // after a cancel finalisation can't open a phantom streaming turn.
        if (!IsBusy && StreamingTurn is null) return;

        if (StreamingTurn is null || StreamingTurn.Role != "assistant")
        {
            StreamingTurn = new TurnViewModel
            {
                Role = "assistant",
                Content = string.Empty,
                TurnIndex = (Turns.Count == 0 ? 0 : Turns[^1].TurnIndex) + 1,
                IsStreaming = true,
            };
        }
        // Reasoning accumulates apart from Content. A reasoning-only turn is still committed,
        // because the flush checks Reasoning too.
        StreamingTurn.Reasoning = (StreamingTurn.Reasoning ?? string.Empty) + p.Text;
        Notify();
    }

    public void HandleToolUseStarted(ToolUseStartedPayload p)
    {
        // Flushing first commits the pre-tool text ahead of the tool bubble. It also puts that
        // text into Turns before the index below is computed. Otherwise the tool turn would reuse
        // the streaming turn's TurnIndex, and later text would append to the old bubble.
        FlushStreamingTurn();
        // A repeated start for the same tool use id updates the existing bubble in place instead
        // of adding a duplicate.
        var existing = Turns.LastOrDefault(t => t.Role == "assistant" && t.ToolUseId == p.ToolUseId);
        if (existing is not null)
        {
            existing.ToolName = p.ToolName;
            existing.ToolStatus = ToolUseStatus.Running;
            existing.ToolArguments = p.Arguments;
            existing.ToolArgumentsTruncated = p.ArgumentsTruncated;
            Notify();
            return;
        }

        Turns.Add(new TurnViewModel
        {
            Role = "assistant",
            ToolUseId = p.ToolUseId,
            ToolName = p.ToolName,
            ToolStatus = ToolUseStatus.Running,
            ToolArguments = p.Arguments,
            ToolArgumentsTruncated = p.ArgumentsTruncated,
            TurnIndex = (Turns.Count == 0 ? 0 : Turns[^1].TurnIndex) + 1,
            Content = string.Empty,
        });
        Notify();
    }

    public void HandleToolUseCompleted(ToolUseCompletedPayload p)
    {
        // A completion for an unknown tool use id changes nothing but still re-renders.
        var existing = Turns.LastOrDefault(t => t.Role == "assistant" && t.ToolUseId == p.ToolUseId);
        if (existing is not null)
        {
            existing.ToolStatus = p.IsError ? ToolUseStatus.Error : ToolUseStatus.Done;
            existing.ToolResultPreview = p.Preview;
            existing.IsError = p.IsError;
        }
        Notify();
    }

    public void HandleIterationCompleted(IterationCompletedPayload p)
    {
        FlushStreamingTurn();
        // Token counts add up per iteration on top of the hydrated totals.
        Usage = Usage.Accumulate(p.InputTokens, p.OutputTokens, p.CachedInputTokens);
        Notify();
    }

    public void HandleTurnCompleted(TurnCompletedPayload payload)
    {
        // Replace the live draft with the authoritative content from the server.
        // The background LlmTurnService persists the final assistant turn before publishing
        // TurnCompletedEvent, so we use that text as the source of truth — it's identical to
        // the streaming accumulation under normal operation but avoids the one-frame gap
        // between FlushStreamingTurn() and the server-side OnAssistantContent write.
        if (!string.IsNullOrEmpty(payload.FinalText))
        {
            // The interleaved-agent path gives each assistant segment its own streaming turn,
            // so a single `FinalText` can't unambiguously replace anything — it'd clobber the
            // last segment regardless of which earlier segments already committed. Only swap
            // when the (StreamingTurn ∪ last-assistant) slot is the one we expect; otherwise
            // ignore the late replacement, since each segment's own content already on screen.
            var lastUserIndex = Turns.FindLastIndex(t => t.Role == "user");
            // The slot is the live streaming turn, or else the last plain assistant turn (no tool
            // use id) after the latest user turn. With no user turn, FindLastIndex gives -1 and
            // Skip(0) searches the whole list.
            var lastAssistantSlot = StreamingTurn
                ?? Turns.Skip(lastUserIndex + 1).LastOrDefault(t => t.Role == "assistant" && string.IsNullOrEmpty(t.ToolUseId));
            if (lastAssistantSlot is null)
            {
                // Edge: no streaming turn in flight (e.g. a non-streaming completion path);
                // synthesize one carrying the authoritative text.
                StreamingTurn = new TurnViewModel
                {
                    Role = "assistant",
                    Content = payload.FinalText,
                    TurnIndex = (Turns.Count == 0 ? 0 : Turns[^1].TurnIndex) + 1,
                    IsStreaming = true,
                };
            }
            else
            {
                lastAssistantSlot.Content = payload.FinalText;
            }
        }
        // Always flushes. When FinalText is empty the streamed text is committed as it stands, and
        // a synthesized turn is committed here because its Content is non-empty.
        FlushStreamingTurn();
        IsBusy = false;
        Notify();
    }

    public void HandleTurnFailed(TurnFailedPayload p)
    {
        FlushStreamingTurn();
        IsBusy = false;
        LastError = p.Reason;
        Notify();
    }

    /// <summary>
    /// Cooperative-cancel terminator. Clears busy + flushes any partial assistant text the
    /// UI accumulated via <c>TextDeltaEvent</c> before the cancel fired.
    /// </summary>
    public void HandleTurnCancelled(TurnCancelledPayload p)
    {
        FlushStreamingTurn();
        IsBusy = false;
        // Map the cancel reason to a user-facing label.
        LastError = p.Reason switch
        {
            "user" => "Cancelled by you.",
            "timeout" => "Cancelled — turn exceeded the safety timeout.",
            "caller" => "Cancelled — server is shutting down.",
            _ => "Cancelled.",
        };
        Notify();
    }

    /// <summary>
    /// The agent loop hit <c>MaxIterations</c> before producing a text-only stop. The
    /// turn is reported "completed" so the composer unblocks, but we surface a typed label
    /// so the user can tell "the AI answered" from "the AI
    /// hit its tool budget". Ends the spinner and flushes any in-flight streaming text.
    /// </summary>
    public void HandleMaxIterationsExceeded(MaxIterationsExceededPayload p)
    {
        FlushStreamingTurn();
        IsBusy = false;
        LastError = $"Turn ended after {p.Iterations} iterations without a final response.";
        Notify();
    }

    /// <summary>
    /// A mutation tool needs human accept/reject before the turn can proceed.
    /// The pending-mutation card is appended; the standard <c>ToolUseCompletedEvent</c> for
    /// the same <c>tool_use_id</c> follows once the user resolves it (accept → tool
    /// executes; reject/abstain → error tool_result the AI sees).
    /// </summary>
    public void HandleMutationReviewOpened(MutationReviewOpenedPayload payload)
    {
        if (!TryCreateMutationCard(
                payload.OperationId,
                payload.ToolUseId,
                payload.Review,
                payload.Status,
                outcome: null,
                out var mutationReview))
        {
            return;
        }

        // A card that is already resolved is not reverted to pending by a late or duplicate open
        // event.
        var existing = Turns.FirstOrDefault(t => t.MutationReview?.OperationId == payload.OperationId)?.MutationReview;
        if (existing is { IsPending: false }) return;

        FlushStreamingTurn();
        // The turn now waits on the user. ReviewOpen turns true through the card itself.
        IsBusy = false;
        UpsertMutationCard(mutationReview);
    }

    public void HandleMutationReviewResolved(MutationReviewResolvedPayload payload)
    {
        if (!TryCreateMutationCard(
                payload.OperationId,
                payload.ToolUseId,
                payload.Review,
                payload.Status,
                payload.Outcome,
                out var mutationReview))
        {
            return;
        }

        var existing = Turns.FirstOrDefault(t => t.MutationReview?.OperationId == payload.OperationId)?.MutationReview;
        // Skips a repeated resolution carrying the same status. A status change on a resolved
        // card, such as leaving "executing", is still applied.
        if (existing is { IsPending: false } && existing.Status == payload.Status) return;

        // A resolution resumes the turn, so the spinner comes back.
        IsBusy = true;
        UpsertMutationCard(mutationReview);
    }

    private static bool TryCreateMutationCard(Guid operationId,
        string? toolUseId,
        MutationReviewV1? review,
        string? status,
        MutationOutcomeV1? outcome,
        out MutationReviewCardState mutationReview)
    {
        // Only read by callers when the method returns true.
        mutationReview = null!;
        // Rejects any review missing a part the card renders. Warnings may be empty but not null,
        // and null elements in Targets or Changes also reject. On rejection the existing state is
        // left unchanged.
        if (operationId == Guid.Empty || string.IsNullOrWhiteSpace(toolUseId) || review is null ||
            review.Targets is null || review.Changes is null || review.Warnings is null ||
            review.Targets.Any(t => t is null) || review.Changes.Any(c => c is null))
        {
            return false;
        }

        // A blank status is treated as "pending_review".
        mutationReview = new MutationReviewCardState(
            operationId,
            toolUseId,
            review,
            string.IsNullOrWhiteSpace(status) ? "pending_review" : status,
            outcome);
        return true;
    }

    private void UpsertMutationCard(MutationReviewCardState mutationReview, bool notify = true)
    {
        // There is at most one card per OperationId. Replacing the card keeps its position and
        // TurnIndex.
        var existing = Turns.FirstOrDefault(t => t.MutationReview?.OperationId == mutationReview.OperationId);
        if (existing is not null)
        {
            existing.MutationReview = mutationReview;
            if (notify) Notify();
            return;
        }

        var card = new TurnViewModel
        {
            Role = "mutation",
            Content = string.Empty,
            ToolUseId = mutationReview.ToolUseId,
            MutationReview = mutationReview,
        };

        // The card goes right after its paired assistant tool turn and shares its TurnIndex. For
        // example, a tool turn at position 3 with TurnIndex 7 gets the card at position 4, also
        // with TurnIndex 7. If no tool turn is paired, the card is appended with the next index.
        var pairedToolIndex = Turns.FindLastIndex(t => t.Role == "assistant" && t.ToolUseId == mutationReview.ToolUseId);
        if (pairedToolIndex < 0)
        {
            card.TurnIndex = (Turns.Count == 0 ? 0 : Turns[^1].TurnIndex) + 1;
            Turns.Add(card);
        }
        else
        {
            card.TurnIndex = Turns[pairedToolIndex].TurnIndex;
            Turns.Insert(pairedToolIndex + 1, card);
        }

        if (notify) Notify();
    }

    public void HandleFormOpened(FormOpenedPayload p)
    {
        // Only one form is tracked, and a newer one replaces any earlier one. Busy goes off while
        // the user fills it in.
        OpenFormToolUseId = p.ToolUseId;
        OpenFormSchema = p.FormSchema;
        IsBusy = false;
        Notify();
    }

    public void HandleFormSubmitted(FormSubmittedPayload p)
    {
        // A submission for a different tool use id leaves the open form and busy unchanged.
        if (OpenFormToolUseId == p.ToolUseId)
        {
            OpenFormToolUseId = null;
            OpenFormSchema = null;
            IsBusy = true;
        }
        Notify();
    }

    /// <summary>
    /// User dismissed the open form card without submitting values. The originating tool call
    /// completes with <c>{ cancelled: true, reason }</c> server-side, the chat returns to
    /// busy, and the LLM continues with its assumptions in the rendered text bubble.
    /// </summary>
    public void HandleFormCancelled(FormCancelledPayload p)
    {
        if (OpenFormToolUseId == p.ToolUseId)
        {
            OpenFormToolUseId = null;
            OpenFormSchema = null;
        }
        // Set even when the ids differ.
        IsBusy = true;
        Notify();
    }

    /// <summary>
    /// Attach a progress update to the active tool-use bubble. Same "last assistant turn for
    /// tool use" lookup as <see cref="HandleToolUseStarted"/> / <see cref="HandleToolUseCompleted"/>.
    /// If no matching tool bubble exists yet (age-out race), the event is dropped — the inline
    /// block is a transient indicator, and the next tool-use bubble will catch the latest snapshot.
    /// </summary>
    public void HandleToolProgress(ToolProgressPayload p)
    {
        // Only the latest progress snapshot is kept.
        var tool = Turns.LastOrDefault(t => t.Role == "assistant" && t.ToolUseId == p.ToolUseId);
        if (tool is null) return;
        tool.LatestProgress = new ToolProgressSnapshot(p.Progress, p.Total, p.Message);
        Notify();
    }

    public void HandleToolUseLivePreview(ToolUseLivePreviewPayload p)
    {
        // Single live preview rule: only one overlay at a time. Do NOT tie this to the spawning tool's
        // bubble (unlike images/files) — surface independence is the whole point of the event.
        ActiveLivePreview = new ActiveLivePreview(p.ToolUseId, p.Kind, p.SessionId, p.HubUrl, p.TargetUrl);
        Notify();
    }

    public void HandleToolUseImage(ToolUseImagePayload p)
    {
        var tool = Turns.LastOrDefault(t => t.Role == "assistant" && t.ToolUseId == p.ToolUseId);
        if (tool is null) return;
        // The dedup key is FileId, falling back to Path. A payload with neither is dropped, and a
        // repeat of the same image is added once.
        var key = p.FileId ?? p.Path;
        if (string.IsNullOrEmpty(key)) return;
        if (tool.Images.Any(i => (i.FileId ?? i.Path) == key)) return;
        tool.Images.Add(new ToolImageRef(p.FileId, p.Path, p.Caption, p.MimeType));
        Notify();
    }

    /// <summary>
    /// Rich content blocks from the AI. When <c>TurnIndex</c> matches an existing
    /// assistant turn, backfill <see cref="TurnViewModel.Blocks"/> on that turn. Otherwise
    /// fall back to the streaming turn (same pattern as <see cref="HandleToolUseImage"/>),
    /// which renders the blocks at the bottom of the conversation.
    /// </summary>
    public void HandleAssistantContent(AssistantContentPayload p)
    {
        var blocks = ContentBlockCodec.ReadBlocks(p.Blocks);
        var existing = Turns.LastOrDefault(t =>
            t.Role == "assistant" && string.IsNullOrEmpty(t.ToolUseId) && t.TurnIndex == p.TurnIndex);
        if (existing is not null)
        {
            // An empty block list is stored as null, so an empty payload clears blocks attached
            // earlier.
            existing.Blocks = blocks.Count > 0 ? blocks : null;
        }
        else if (StreamingTurn is { Role: "assistant" } sv && string.IsNullOrEmpty(sv.ToolUseId))
        {
            // The streaming turn adopts the server's TurnIndex, so a later backfill still finds it
            // by index after the flush.
            sv.TurnIndex = p.TurnIndex;
            sv.Blocks = blocks.Count > 0 ? blocks : null;
        }
        else
        {
            // When nothing matches, the blocks are dropped without a re-render.
            return;
        }
        Notify();
    }

    public void HandleToolUseFile(ToolUseFilePayload p)
    {
        var tool = Turns.LastOrDefault(t => t.Role == "assistant" && t.ToolUseId == p.ToolUseId);
        if (tool is null) return;
        var key = p.FileId ?? p.Path;
        if (string.IsNullOrEmpty(key)) return;   // malformed — neither FileId nor Path present
        if (tool.Files.Any(f => (f.FileId ?? f.Path) == key)) return;
        tool.Files.Add(new ToolFileRef(p.FileId, p.Path, p.FileName, p.FileTypeShortName, p.Description));
        Notify();
    }

    /// <summary>
    /// Appends a non-turn extension UI block to the transcript. With a <paramref name="toolUseId"/>
    /// the block is anchored right after the last turn carrying that tool-use id;
    /// blocks without an anchorable turn render at the bottom of the transcript.
    /// </summary>
    public void AppendExtensionBlock(Microsoft.AspNetCore.Components.RenderFragment fragment, string? toolUseId = null)
    {
        var card = new TurnViewModel
        {
            Role = "extension",
            Content = string.Empty,
            ToolUseId = toolUseId,
            ExtensionContent = fragment,
        };

        // The anchor matches a turn of any role carrying that id, including mutation cards and
        // earlier blocks. A second block for the same id therefore lands after the first.
        var anchorIndex = toolUseId is null
            ? -1
            : Turns.FindLastIndex(t => t.ToolUseId == toolUseId);
        if (anchorIndex < 0)
        {
            card.TurnIndex = (Turns.Count == 0 ? 0 : Turns[^1].TurnIndex) + 1;
            Turns.Add(card);
        }
        else
        {
            card.TurnIndex = Turns[anchorIndex].TurnIndex;
            Turns.Insert(anchorIndex + 1, card);
        }

        Notify();
    }

    /// <summary>
    /// True when the extension already recorded this descriptor's key into the view-model
    /// (see <see cref="MarkExtensionBlock"/>). Descriptor hydration checks this so reopening
    /// a chat doesn't duplicate a block the first hydration pass already rendered.
    /// </summary>
    public bool HasExtensionBlock(string descriptorKey) => _extensionKeys.Contains(descriptorKey);

    /// <summary>
    /// Records <paramref name="descriptorKey"/> as rendered. Called once the extension has
    /// appended the real block via <see cref="AppendExtensionBlock"/>. The recorded keys are
    /// reset by <see cref="HydrateFromDetail"/>, which rebuilds from the transcript alone.
    /// </summary>
    public void MarkExtensionBlock(string descriptorKey) => _extensionKeys.Add(descriptorKey);

    /// <summary>Drops the open live preview. Surface chrome (iframe overlay) is responsible for
    /// listening for the signal — typically a close-button click or escape key — and calling this
    /// to clear state.</summary>
    public void DismissLivePreview()
    {
        if (ActiveLivePreview is null) return;
        ActiveLivePreview = null;
        Notify();
    }

    /// <summary>
    /// Appends a chat event to the diagnostics ring. Caller is responsible for both
    /// supplying the envelope's wire <paramref name="eventType"/> and digesting the raw payload
    /// with the per-type helper so the dock can render structured fields. Invoked from the
    /// universal <c>client.OnEvent</c> catch-all so even unknown types land in the ring.
    /// Noisy delta/progress events are skipped — they'd evict everything else within seconds.
    /// </summary>
    public void AppendDiagnostic(string eventType, JsonElement payload)
    {
        if (NoisyEventTypes.Contains(eventType)) return;
        var entry = DiagnosticEntry.FromEnvelope(eventType, payload, Pricing);
        DiagnosticEvents.Add(entry);
        if (DiagnosticEvents.Count > DiagnosticBudget)
            DiagnosticEvents.RemoveRange(0, DiagnosticEvents.Count - DiagnosticBudget);
        Notify();
    }

    /// <summary>
    /// Client-only diagnostic with a free-form label and severity. Used for connect /
    /// reconnect / reconcile events that don't map to a known DTO. The label is recorded
    /// as the entry's event type.
    /// </summary>
    public void AppendClientDiagnostic(string label, DiagnosticSeverity severity, string? details = null)
    {
        DiagnosticEvents.Add(new DiagnosticEntry(
            DateTime.UtcNow,
            label,
            severity,
            details ?? string.Empty,
            details ?? string.Empty));
        if (DiagnosticEvents.Count > DiagnosticBudget)
            DiagnosticEvents.RemoveRange(0, DiagnosticEvents.Count - DiagnosticBudget);
        Notify();
    }

    /// <summary>
    /// Drops every event the drawer rendered down to an empty list. Used by the
    /// drawer's "clear" button to reset the triage buffer without touching the server-side
    /// audit log (which always survives).
    /// </summary>
    public void ClearDiagnostics()
    {
        if (DiagnosticEvents.Count == 0) return;
        DiagnosticEvents.Clear();
        Notify();
    }

    /// <summary>
    /// Pulls the last N persisted events from the audit log and preloads the
    /// diagnostics ring. Used by the drawer's history mode so triage works on a chat that
    /// ended three turns ago — the in-memory ring would be empty by then.
    /// </summary>
    public void HydrateDiagnostics(IReadOnlyList<ChatEventDto> events)
    {
        // Replaces the ring entirely. If more than DiagnosticBudget records arrive, those at the
        // start of the list are dropped.
        DiagnosticEvents.Clear();
        foreach (var e in events)
        {
            DiagnosticEvents.Add(new DiagnosticEntry(
                e.At, e.EventType, (DiagnosticSeverity)e.Severity,
                e.Summary, e.PayloadJson, e.ToolName, e.ToolUseId));
        }
        if (DiagnosticEvents.Count > DiagnosticBudget)
            DiagnosticEvents.RemoveRange(0, DiagnosticEvents.Count - DiagnosticBudget);
        Notify();
    }

    /// <summary>
    /// Hydrates busy/spinner state from the last persisted event when no form
    /// is pending. Used on the ThinChat where the UI is preloaded with history and needs
    /// to show the spinner for transient states (tool execution, mutation review, etc.)
    /// after a page refresh.
    /// </summary>
    public void HydrateActivityState(IReadOnlyList<ChatEventDto> events)
    {
        if (OpenFormToolUseId is not null) return;  // form is waiting for user input — leave busy off
        // Scans newest first by Sequence, with At breaking ties, and the first event of a listed
        // type decides. Other types are skipped. This method only ever sets busy on and never
        // clears it, so it relies on HydrateFromDetail having reset IsBusy beforehand.
        foreach (var e in events.OrderByDescending(ev => ev.Sequence).ThenByDescending(ev => ev.At))
        {
            switch (e.EventType)
            {
                case "IterationStartedEvent":
                case "ToolUseCompletedEvent":
                case "ToolUseStartedEvent":
                case "IterationCompletedEvent":
                case "MutationReviewResolvedEvent":
                case "FormSubmittedEvent":  // continuing tool-use after user responds
                case "FormCancelledEvent":  // continuing tool-use after user dismisses
                    // Notifies only in the case where busy is switched on.
                    IsBusy = true;
                    Notify();
                    return;
                // Terminal events and events that wait on the user stop the scan and leave busy as
                // it is.
                case "TurnCompletedEvent":
                case "TurnFailedEvent":
                case "TurnCancelledEvent":
                case "FormOpenedEvent":
                case "MaxIterationsExceededEvent":
                case "MutationReviewOpenedEvent":
                    return;
            }
        }
    }

    /// <summary>
    /// Hydrates inline files from persisted <c>ToolUseFileEvent</c> records. Iterates events
    /// chronologically and calls <see cref="HandleToolUseFile"/> for each one so the file
    /// buttons render on their parent tool bubbles after a page refresh. Called on ThinChat
    /// connect alongside <see cref="HydrateActivityState"/> and <see cref="HydrateDiagnostics"/>.
    /// </summary>
    public void HydrateInlineFiles(IReadOnlyList<ChatEventDto> events)
    {
        // Each record goes through HandleToolUseFile, so its dedup applies, and files whose tool
        // bubble is not in Turns are dropped. It must therefore run after HydrateFromDetail has
        // rebuilt the transcript.
        foreach (var e in events)
        {
            if (e.EventType != "ToolUseFileEvent") continue;
            if (string.IsNullOrWhiteSpace(e.PayloadJson)) continue;
            // Catches anything, including exceptions raised by OnChanged handlers during
            // HandleToolUseFile. One bad record never stops the rest.
            try
            {
                // Property names bind regardless of case.
                var p = JsonSerializer.Deserialize<ToolUseFilePayload>(e.PayloadJson, _hydrateJsonOpts);
                if (p is not null) HandleToolUseFile(p);
            }
            catch
            {
                // best-effort hydration
            }
        }
    }

    public void SetTitle(string title)
    {
        Title = title;
        Notify();
    }

    public void SetShowReasoning(bool showReasoning)
    {
        ShowReasoning = showReasoning;
        Notify();
    }

    public void SetStatus(int status)
    {
        Status = status;
        Notify();
    }

    /// <summary>
    /// Shared instance, so System.Text.Json reuses its cached type metadata across calls.
    /// </summary>
    private static readonly JsonSerializerOptions _hydrateJsonOpts = new() { PropertyNameCaseInsensitive = true };

    private void FlushStreamingTurn()
    {
        if (StreamingTurn is null) return;
        // Promote the streaming buffer to a committed turn so subsequent interleaved text
        // gets its own bubble rather than appending to the same one (the AI
        // talks before and after tool calls).
        if (!string.IsNullOrEmpty(StreamingTurn.Content) || !string.IsNullOrWhiteSpace(StreamingTurn.Reasoning))
        {
            StreamingTurn.IsStreaming = false;
            Turns.Add(StreamingTurn);
        }
        // Cleared whether or not the draft was committed, so the next delta opens a fresh bubble.
        // A draft with empty text and blank reasoning is discarded. Whitespace-only text is still
        // kept.
        StreamingTurn = null;
    }

    private static JsonElement? ParseSchema(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // The document is disposed on return. Clone copies the root out of its pooled buffers,
            // so the returned element stays readable.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Invalid schema JSON yields no schema. OpenFormToolUseId is still set from the
            // snapshot.
            return null;
        }
    }
}
