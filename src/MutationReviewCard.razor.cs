/*
 * Approve and Reject both route through Submit, which passes the card's OperationId and the word
 * "approve" or "reject" to the parent's OnDecision callback. The _submitting flag blocks repeat
 * submissions while that callback runs. The other helpers turn JSON values and status strings into
 * display text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Sailor.AI.EmbeddedChat.Localization;
using Sailor.AI.Integration.Contracts.Mutations;

namespace Sailor.AI.EmbeddedChat;

public partial class MutationReviewCard
{
    private readonly string _titleId = $"mutation-review-{Guid.NewGuid():N}";
    private bool _submitting;

    [Parameter, EditorRequired]
    public MutationReviewCardState Card { get; set; } = null!;

    [Parameter]
    public EventCallback<MutationReviewDecision> OnDecision { get; set; }

    private Task Approve() => Submit("approve");
    private Task Reject() => Submit("reject");

    private async Task Submit(string decision)
    {
        // Does nothing while a decision is in flight or once the card is no longer pending, so a
        // second click during the await sends nothing.
        if (_submitting || !Card.IsPending)
            return;

        _submitting = true;
        try
        {
            await OnDecision.InvokeAsync(new MutationReviewDecision(Card.OperationId, decision));
        }
        finally
        {
            // Reset in finally so a throwing callback does not block later submissions.
            _submitting = false;
        }
    }

    private static string DisplayValue(JsonElement? value)
    {
        // A missing, undefined or null value shows as a dash.
        if (value is not { } element || element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return "—";

        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => element.GetRawText()
        };
    }

    private static string Text(string key) => MutationReviewText.Get(key);

    private static string StatusLabel(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return Text("Unknown");

        // Matching ignores case and surrounding whitespace, so " Pending_Review " maps to
        // WaitingForReview, while an unlisted "on_hold" shows as "on hold".
        return status.Trim().ToLowerInvariant() switch
        {
            "pending" or "pending_review" or "pendingreview" => Text("WaitingForReview"),
            "executing" => Text("Executing"),
            "completed" or "succeeded" => Text("Completed"),
            "rejected" => Text("Rejected"),
            "partially_succeeded" => Text("PartiallyCompleted"),
            "failed" => Text("Failed"),
            "unknown" or "outcome_unknown" => Text("Unknown"),
            "stale" => Text("Stale"),
            _ => status.Replace('_', ' ')
        };
    }
}
