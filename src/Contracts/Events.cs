namespace Sailor.AI.EmbeddedChat.Contracts.Events;

using System.Text.Json;
using Sailor.AI.Integration.Contracts.Mutations;

/// <summary>One turn-loop event as the hub's <c>ReceiveTurnLoopEvent</c> delivers it.</summary>
public sealed record TurnLoopEventEnvelope(
    string SchemaVersion,
    Guid EventId,
    Guid ChatId,
    long? Sequence,
    DateTimeOffset CreatedAt,
    string EventType,
    Guid? TurnId,
    string? CausationId,
    JsonElement Payload);

/// <summary>Payload of <c>IterationStartedEvent</c>.</summary>
public sealed record IterationStartedPayload(int Iteration);

/// <summary>Payload of <c>TextDeltaEvent</c>.</summary>
public sealed record TextDeltaPayload(string Text);

/// <summary>Payload of <c>ReasoningDeltaEvent</c>.</summary>
public sealed record ReasoningDeltaPayload(string Text);

/// <summary>Payload of <c>ToolUseStartedEvent</c>.</summary>
public sealed record ToolUseStartedPayload(string ToolUseId, string ToolName, JsonElement? Arguments, bool ArgumentsTruncated);

/// <summary>Payload of <c>ToolUseCompletedEvent</c>.</summary>
public sealed record ToolUseCompletedPayload(string ToolUseId, string? ToolName, bool IsError, string? Preview);

/// <summary>Payload of <c>IterationCompletedEvent</c>: one provider call's usage.</summary>
public sealed record IterationCompletedPayload(int Iteration, string? StopReason, int InputTokens, int OutputTokens, int CachedInputTokens);

/// <summary>Payload of <c>TurnCompletedEvent</c>: the final text and the turn's totals.</summary>
public sealed record TurnCompletedPayload(string? FinalText, int Iterations, long InputTokens, long OutputTokens, long CachedInputTokens);

/// <summary>Payload of <c>TurnFailedEvent</c>.</summary>
public sealed record TurnFailedPayload(string? Reason);

/// <summary>Payload of <c>TurnCancelledEvent</c>; the reason is "user", "timeout" or "caller".</summary>
public sealed record TurnCancelledPayload(string? Reason);

/// <summary>Payload of <c>MaxIterationsExceededEvent</c>.</summary>
public sealed record MaxIterationsExceededPayload(int Iterations);

/// <summary>Payload of <c>MutationReviewOpenedEvent</c>.</summary>
public sealed record MutationReviewOpenedPayload(Guid OperationId, string? ToolUseId, MutationReviewV1? Review, string? Status);

/// <summary>Payload of <c>MutationReviewResolvedEvent</c>.</summary>
public sealed record MutationReviewResolvedPayload(string? ToolUseId, Guid OperationId, MutationReviewV1? Review, string? Status, MutationOutcomeV1? Outcome);

/// <summary>Payload of <c>FormOpenedEvent</c>.</summary>
public sealed record FormOpenedPayload(string ToolUseId, JsonElement? FormSchema);

/// <summary>Payload of <c>FormSubmittedEvent</c>.</summary>
public sealed record FormSubmittedPayload(string ToolUseId);

/// <summary>Payload of <c>FormCancelledEvent</c>.</summary>
public sealed record FormCancelledPayload(string ToolUseId);

/// <summary>Payload of <c>ToolProgressEvent</c>.</summary>
public sealed record ToolProgressPayload(string ToolUseId, string? ToolName, double Progress, double? Total, string? Message);

/// <summary>Payload of <c>ToolUseLivePreviewEvent</c>.</summary>
public sealed record ToolUseLivePreviewPayload(string ToolUseId, string Kind, string SessionId, string HubUrl, string TargetUrl);

/// <summary>Payload of <c>ToolUseImageEvent</c>.</summary>
public sealed record ToolUseImagePayload(string ToolUseId, string? FileId, string? Path, string? Caption, string? MimeType);

/// <summary>Payload of <c>ToolUseFileEvent</c>.</summary>
public sealed record ToolUseFilePayload(string ToolUseId, string? FileId, string? Path, string FileName, string? FileTypeShortName, string? Description);

/// <summary>Payload of <c>AssistantContentEvent</c>: the content blocks of an assistant turn.</summary>
public sealed record AssistantContentPayload(int TurnIndex, JsonElement Blocks);
