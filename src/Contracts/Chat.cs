namespace Sailor.AI.EmbeddedChat.Contracts.Chat;

using System.Text.Json;
using System.Text.Json.Serialization;
using Sailor.AI.Integration.Contracts.Mutations;

/// <summary>A chat as Sailor's chat API returns it: transcript, settings, usage and open prompts.</summary>
public sealed record ChatDetailsDto(
    string Title,
    int Status,
    bool ShowReasoning,
    IReadOnlyList<ChatTurnDto> Turns,
    string? OpenFormToolUseId,
    string? OpenFormSchemaJson,
    int TotalIterations,
    int LastContextTokens,
    long TotalInputTokens,
    long TotalOutputTokens,
    long TotalCachedInputTokens,
    string? Model,
    int? ContextWindow,
    ModelPricingDto? Pricing,
    PendingMutationDto? PendingMutation);

/// <summary>One stored transcript turn.</summary>
public sealed record ChatTurnDto(
    Guid Id,
    int TurnIndex,
    string Role,
    string Content,
    string? ToolUseId,
    string? ToolName,
    bool IsError,
    JsonElement? Blocks);

/// <summary>The mutation review a chat is waiting on.</summary>
public sealed record PendingMutationDto(Guid OperationId, string ToolUseId, MutationReviewV1 Review, string Status);

/// <summary>One persisted turn-loop event.</summary>
public sealed record ChatEventDto(
    Guid Id,
    long Sequence,
    DateTime At,
    string EventType,
    int Severity,
    string Summary,
    string PayloadJson,
    string? ToolName,
    string? ToolUseId);

/// <summary>Per-million-token prices of a chat's model.</summary>
public sealed record ModelPricingDto(decimal UncachedInputPerMillion, decimal CachedInputPerMillion, decimal OutputPerMillion);

/// <summary>An uploaded file sent along with a message.</summary>
public sealed record MessageAttachmentDto(string FileId, string OriginalName);

/// <summary>Body of a send-message request.</summary>
public sealed record SendMessageRequestDto(string Content, IReadOnlyList<MessageAttachmentDto>? Attachments);

/// <summary>Body of a rename request.</summary>
public sealed record RenameChatRequestDto(string Title);

/// <summary>Body of a show-reasoning request.</summary>
public sealed record SetShowReasoningRequestDto(bool ShowReasoning);

/// <summary>Body of a mutation decision: "approve" or "reject".</summary>
public sealed record MutationDecisionRequestDto(string Decision);

/// <summary>Body of a form submission.</summary>
public sealed record SubmitFormRequestDto(Dictionary<string, object?> FormData);

/// <summary>Body of a form cancellation.</summary>
public sealed record CancelFormRequestDto(string? Reason);

/// <summary>The values of <see cref="ChatDetailsDto.Status"/>.</summary>
public static class ChatStatus
{
    /// <summary>An open chat.</summary>
    public const int Active = 0;

    /// <summary>An archived chat.</summary>
    public const int Archived = 1;
}

/// <summary>The schema of a form the assistant opens.</summary>
public sealed record FormSchema(IReadOnlyList<FormField>? Fields, string? SubmitLabel, JsonElement? Prefill);

/// <summary>One field of a <see cref="FormSchema"/>.</summary>
public sealed record FormField(
    string Name,
    string Label,
    FormFieldType Type,
    bool Required,
    string? Placeholder,
    IReadOnlyList<string>? Options,
    string? HelpText);

/// <summary>The control a form field renders as; read from the schema's string <c>"type"</c>.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<FormFieldType>))]
public enum FormFieldType { Text, Textarea, Number, Email, Date, DateTime, Select, File }
