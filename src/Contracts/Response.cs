namespace Sailor.AI.EmbeddedChat.Contracts.Response;

using Sailor.AI.Integration.Contracts.Mutations;

/// <summary>Answer to a sent message; the turn's progress arrives over the hub.</summary>
public sealed record SendMessageResponseDto;

/// <summary>Answer to a form submission or cancellation; its effect arrives over the hub.</summary>
public sealed record FormSubmissionResponseDto;

/// <summary>How a mutation review was resolved.</summary>
public sealed record MutationReviewResolutionDto(
    string ToolUseId,
    Guid OperationId,
    MutationReviewV1 Review,
    string Status,
    MutationOutcomeV1? Outcome);
