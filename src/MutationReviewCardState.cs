/*
 * Holds the parsed state of one mutation review card: operation and tool-use ids, the review, a
 * status string and an optional outcome, with IsPending derived from the status.
 */
using System;
using System.Text.Json;
using Sailor.AI.Integration.Contracts.Mutations;

namespace Sailor.AI.EmbeddedChat;

/// <summary>Structured card state parsed from <c>mutation_review_created</c>.</summary>
public sealed record MutationReviewCardState(
    Guid OperationId,
    string ToolUseId,
    MutationReviewV1 Review,
    string Status,
    MutationOutcomeV1? Outcome)
{
    /// <summary>
    /// Accepts three spellings of the pending status, compared case-insensitively; any other value,
    /// including null, is not pending.
    /// </summary>
    public bool IsPending =>
        string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Status, "pending_review", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Status, "PendingReview", StringComparison.OrdinalIgnoreCase);
}
