/*
 * Checks ChatViewModel's rules by driving a fresh instance per test. Each test feeds it event
 * payloads or hydration DTOs in a fixed order, then asserts its Turns list, IsBusy, ReviewOpen,
 * open form, usage or last error. The Turn and Detail helpers build the server DTOs, so a test
 * states only the turns, pending review and iteration count it cares about. The cases cover
 * hydrating a chat from its detail and event rows, streaming text around a tool call, review
 * cards, forms and the label for each cancellation reason.
 */
namespace Sailor.AI.EmbeddedChat.Tests;

using System.Text.Json;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Events;
using Sailor.AI.Integration.Contracts.Mutations;

/// <summary>The view model's rules that the panel's jobs rest on.</summary>
public sealed class ChatViewModelTests
{
    /// <summary>
    /// One target and no changes or warnings; the review card test swaps Warnings for null to get a
    /// review the view model drops.
    /// </summary>
    private static readonly MutationReviewV1 Review = new("Change", [new MutationTargetV1("A", "doc", "1")], [], []);

    /// <summary>
    /// A turn gets the tool name "search" only when it carries a tool use id, so plain user and
    /// assistant turns have none.
    /// </summary>
    private static ChatTurnDto Turn(int index, string role, string content, string? toolUseId = null, bool isError = false) =>
        new(Guid.NewGuid(), index, role, content, toolUseId, toolUseId is null ? null : "search", isError, null);

    /// <summary>
    /// The fixed numbers come back as the expected usage in the first test: last context 10, input
    /// 100, output 20, cached 5, with the iteration count passed in.
    /// </summary>
    private static ChatDetailsDto Detail(IReadOnlyList<ChatTurnDto> turns, PendingMutationDto? pending = null, int iterations = 0) =>
        new("T", ChatStatus.Active, false, turns, null, null, iterations, 10, 100, 20, 5, "m", 1000, null, pending);

    [Fact]
    public void HydrationTakesEachToolCallsStateFromItsLastToolFrameAndRestoresAnExecutingReview()
    {
        ChatViewModel vm = new(Guid.NewGuid(), Guid.NewGuid());
        Guid operation = Guid.NewGuid();
        vm.HydrateFromDetail(Detail(
            [
                Turn(1, "user", "go"),
                Turn(2, "assistant", """{"q":1}""", "t1"),
                Turn(3, "tool", "ok", "t1"),
                Turn(4, "tool", "boom", "t1", isError: true),
                Turn(5, "assistant", "not json", "t2", isError: true),
            ],
            new PendingMutationDto(operation, "t1", Review, "executing"),
            iterations: 2));

        // Turns[1] is the t1 call from turn 2. Its status comes from turn 4, the last tool frame
        // for t1, which is an error, although turn 3 succeeded.
        TurnViewModel first = vm.Turns[1];
        Assert.Equal((true, ToolUseStatus.Error), (first.IsError, first.ToolStatus));
        Assert.Equal(1, first.ToolArguments!.Value.GetProperty("q").GetInt32());
        // Turn 5's arguments "not json" don't parse, so ToolArguments stays null while the turn
        // keeps its error flag and status.
        Assert.Equal((true, ToolUseStatus.Error, (JsonElement?)null), (vm.Turns[^1].IsError, vm.Turns[^1].ToolStatus, vm.Turns[^1].ToolArguments));
        // The review card sits right after its tool call and shares its index; "executing" keeps the spinner.
        Assert.Equal(("mutation", 2), (vm.Turns[2].Role, vm.Turns[2].TurnIndex));
        Assert.True(vm.IsBusy);
        Assert.True(vm.ReviewOpen);
        // Usage copies the detail's context, input, output and cached counts, with the 2
        // iterations last.
        Assert.Equal(new TokenUsageSnapshot(10, 100, 20, 5, 2), vm.Usage);
    }

    [Fact]
    public void StreamedTextIsCommittedAroundToolCallsAndTheFinalTextReplacesOnlyTheLastSegment()
    {
        ChatViewModel vm = new(Guid.NewGuid(), Guid.NewGuid());
        vm.AppendOptimisticUserTurn("q");
        vm.HandleIterationStarted(new IterationStartedPayload(1));
        vm.HandleTextDelta(new TextDeltaPayload("Before "));
        vm.HandleToolUseStarted(new ToolUseStartedPayload("t1", "search", null, false));
        vm.HandleToolUseCompleted(new ToolUseCompletedPayload("t1", "search", false, "found"));
        vm.HandleTextDelta(new TextDeltaPayload("Aft"));
        // The segment streamed after the tool call takes index 4, the next one after the three
        // turns already in the list.
        Assert.Equal(4, vm.StreamingTurn!.TurnIndex);
        vm.HandleTurnCompleted(new TurnCompletedPayload("After all", 1, 1, 1, 0));

        // "Before " was committed when the tool started, and the tool call itself holds empty
        // content. The final text "After all" replaces only the streamed "Aft" segment.
        Assert.Equal(["q", "Before ", "", "After all"], vm.Turns.Select(t => t.Content));
        // The completion reported no error, so the call is marked Done.
        Assert.Equal(ToolUseStatus.Done, vm.Turns[2].ToolStatus);
        Assert.Null(vm.StreamingTurn);
        Assert.False(vm.IsBusy);
        // A delta after the turn ended opens no phantom bubble.
        vm.HandleTextDelta(new TextDeltaPayload("late"));
        Assert.Null(vm.StreamingTurn);
    }

    [Fact]
    public void ReviewCardsOpenResolveAndAreNotReopenedByALateOpen()
    {
        ChatViewModel vm = new(Guid.NewGuid(), Guid.NewGuid());
        Guid operation = Guid.NewGuid();
        vm.HandleToolUseStarted(new ToolUseStartedPayload("t1", "apply", null, false));
        vm.HandleMutationReviewOpened(new MutationReviewOpenedPayload(operation, "t1", Review with { Warnings = null! }, null));
        // A review whose Warnings list is null is dropped, so no mutation card appears.
        Assert.DoesNotContain(vm.Turns, t => t.Role == "mutation");

        vm.HandleMutationReviewOpened(new MutationReviewOpenedPayload(operation, "t1", Review, null));
        // The payload's null status shows as "pending_review", and the card sits at Turns[1],
        // right after its tool call. While the review waits for a reviewer, the panel is not busy.
        Assert.Equal("pending_review", vm.Turns[1].MutationReview.Status);
        Assert.True(vm.ReviewOpen);
        Assert.False(vm.IsBusy);

        vm.HandleMutationReviewResolved(new MutationReviewResolvedPayload("t1", operation, Review, "completed", null));
        // A second open for the same operation after it resolved must neither reopen the review
        // nor add a card.
        vm.HandleMutationReviewOpened(new MutationReviewOpenedPayload(operation, "t1", Review, "pending_review"));
        Assert.Equal("completed", Assert.Single(vm.Turns, t => t.Role == "mutation").MutationReview.Status);
        Assert.False(vm.ReviewOpen);
        // Once the review is resolved the turn goes on, so the view model is busy again.
        Assert.True(vm.IsBusy);
    }

    [Fact]
    public void FormsPauseTheTurnAndOnlyTheirOwnAnswerClosesThem()
    {
        ChatViewModel vm = new(Guid.NewGuid(), Guid.NewGuid());
        vm.HandleIterationStarted(new IterationStartedPayload(1));
        vm.HandleFormOpened(new FormOpenedPayload("f1", JsonSerializer.SerializeToElement(new { fields = Array.Empty<object>() })));
        // An open form pauses the turn, so IsBusy is false until the form closes.
        Assert.False(vm.IsBusy);

        // A submit for another tool use id leaves f1 open.
        vm.HandleFormSubmitted(new FormSubmittedPayload("other"));
        Assert.Equal("f1", vm.OpenFormToolUseId);
        Assert.False(vm.IsBusy);

        vm.HandleFormCancelled(new FormCancelledPayload("f1"));
        Assert.Null(vm.OpenFormToolUseId);
        // Cancelling f1 closes it, and the turn counts as running again.
        Assert.True(vm.IsBusy);
    }

    [Theory]
    [InlineData("user", "Cancelled by you.")]
    [InlineData("timeout", "Cancelled — turn exceeded the safety timeout.")]
    [InlineData("caller", "Cancelled — server is shutting down.")]
    [InlineData(null, "Cancelled.")]
    public void CancellationReasonsGetTheirLabels(string? reason, string label)
    {
        ChatViewModel vm = new(Guid.NewGuid(), Guid.NewGuid());
        vm.HandleTurnCancelled(new TurnCancelledPayload(reason));
        // Each known reason maps to its own label in LastError; a null reason gives the plain
        // label.
        Assert.Equal(label, vm.LastError);
    }

    [Fact]
    public void HydratedFilesAttachOnceToTheirToolAndActivityFollowsTheLastTellingEvent()
    {
        ChatViewModel vm = new(Guid.NewGuid(), Guid.NewGuid());
        vm.HydrateFromDetail(Detail([Turn(1, "assistant", "{}", "t1")]));
        string file = """{"toolUseId":"t1","fileId":"f1","fileName":"a.csv"}""";
        ChatEventDto Row(long sequence, string type, string payload) => new(Guid.NewGuid(), sequence, DateTime.UtcNow, type, 0, "", payload, null, null);
        // Rows 1 and 2 repeat the same file and row 3 has a payload that doesn't parse. Rows 4 and
        // 5 are a tool start and a text delta with no turn end after them.
        List<ChatEventDto> events = [Row(1, "ToolUseFileEvent", file), Row(2, "ToolUseFileEvent", file), Row(3, "ToolUseFileEvent", "{bad"), Row(4, "ToolUseStartedEvent", "{}"), Row(5, "TextDeltaEvent", "{}")];

        vm.HydrateInlineFiles(events);
        vm.HydrateActivityState(events);
        // The duplicate row attaches only once and the bad row is skipped, which leaves one file
        // on t1's turn.
        Assert.Equal("a.csv", Assert.Single(vm.Turns[0].Files).FileName);
        // The last telling rows are a tool start and a text delta, so the turn reads as still
        // running.
        Assert.True(vm.IsBusy);

        vm.HydrateFromDetail(Detail([]));
        // With a TurnCompletedEvent as the last row, the activity state reads as idle.
        vm.HydrateActivityState([.. events, Row(6, "TurnCompletedEvent", "{}")]);
        Assert.False(vm.IsBusy);
    }
}
