// Stand-in for the Sailor server: one chat, its transcript and event log, and the scripted turns
// that answer its messages. Each turn is computed from the message's text; words in it add steps.
namespace SailorServer;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sailor.AI.EmbeddedChat;
using Sailor.AI.EmbeddedChat.Contracts.Artifacts;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Events;
using Sailor.AI.EmbeddedChat.Contracts.Response;
using Sailor.AI.Integration.Contracts.Mutations;

/// <summary>One chat of the stand-in server.</summary>
public sealed class ServerChat(Guid id, string user, ChatStore store)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ModelPricingDto Pricing = new(3m, 0.3m, 15m);
    private readonly List<ChatTurnDto> _turns = [];
    private readonly List<ChatEventDto> _events = [];
    private readonly SemaphoreSlim _emit = new(1, 1);
    private Task _turn = Task.CompletedTask;
    private CancellationTokenSource? _running;
    private TaskCompletionSource<Dictionary<string, object?>?>? _form;
    private string? _formToolUseId;
    private string? _formSchemaJson;
    private TaskCompletionSource<string>? _decision;
    private PendingMutationDto? _pending;
    private int _iterations;
    private int _lastContext;
    private long _input;
    private long _output;
    private long _cached;

    /// <summary>Guards the chat's state.</summary>
    public object Gate { get; } = new();

    /// <summary>The chat id.</summary>
    public Guid Id => id;

    /// <summary>The user the chat belongs to.</summary>
    public string User => user;

    /// <summary>The title.</summary>
    public string Title { get; set; } = "New chat";

    /// <summary>Active or archived.</summary>
    public int Status { get; set; }

    /// <summary>Whether turns stream their reasoning.</summary>
    public bool ShowReasoning { get; set; }

    /// <summary>The chat as the detail route returns it.</summary>
    public ChatDetailsDto Details()
    {
        lock (Gate)
        {
            return new ChatDetailsDto(Title, Status, ShowReasoning, [.. _turns], _formToolUseId, _formSchemaJson,
                _iterations, _lastContext, _input, _output, _cached, "stand-in-model", 200_000, Pricing, _pending);
        }
    }

    /// <summary>Events after a sequence, oldest first; without one, the last <paramref name="limit"/>.</summary>
    public IReadOnlyList<ChatEventDto> EventsPage(int limit, long? afterSequence)
    {
        lock (Gate)
        {
            return afterSequence is { } after ? [.. _events.Where(e => e.Sequence > after).Take(limit)] : [.. _events.TakeLast(limit)];
        }
    }

    /// <summary>Starts a turn for the message; 409 while a turn runs or a review is pending.</summary>
    public IResult Send(SendMessageRequestDto request)
    {
        lock (Gate)
        {
            // A new message dismisses an open form, as the composer tells the user it will.
            if (_pending is not null || (_running is not null && _form is null))
            {
                return Results.Conflict();
            }

            _form?.TrySetResult(null);
            AddTurnLocked("user", request.Content);
            CancellationTokenSource running = new();
            _running = running;
            _turn = RunTurnAsync(_turn, request.Content, request.Attachments ?? [], running);
        }

        return Results.Ok(new SendMessageResponseDto());
    }

    /// <summary>Cancels the running turn; false when none runs.</summary>
    public bool Cancel()
    {
        lock (Gate)
        {
            _running?.Cancel();
            return _running is not null;
        }
    }

    /// <summary>Answers the open form; null values cancel it. False when that form is not open.</summary>
    public bool AnswerForm(string toolUseId, Dictionary<string, object?>? values)
    {
        lock (Gate)
        {
            return _formToolUseId == toolUseId && _form!.TrySetResult(values);
        }
    }

    /// <summary>Resolves the pending review; null when that review is not pending.</summary>
    public async Task<MutationReviewResolutionDto?> DecideAsync(Guid operationId, string decision)
    {
        PendingMutationDto pending;
        TaskCompletionSource<string> waiting;
        lock (Gate)
        {
            if (_pending?.OperationId != operationId)
            {
                return null;
            }

            (pending, waiting) = (_pending, _decision!);
            _pending = null;
        }

        bool approved = decision == "approve";
        MutationOutcomeV1? outcome = approved
            ? new MutationOutcomeV1("completed", $"Changed {pending.Review.Targets.Count} word(s).", null,
                [.. pending.Review.Changes.Zip(pending.Review.Targets, (c, t) => new MutationOutcomeItemV1(t.ResourceType, t.ResourceId, "completed", null, c.After))])
            : null;
        MutationReviewResolutionDto resolution = new(pending.ToolUseId, operationId, pending.Review, approved ? "completed" : "rejected", outcome);
        await EmitAsync("MutationReviewResolvedEvent", new MutationReviewResolvedPayload(resolution.ToolUseId, operationId, resolution.Review, resolution.Status, outcome));
        waiting.TrySetResult(resolution.Status);
        return resolution;
    }

    private async Task RunTurnAsync(Task previous, string message, IReadOnlyList<MessageAttachmentDto> attachments, CancellationTokenSource running)
    {
        await previous;
        CancellationToken ct = running.Token;
        string[] words = [.. Regex.Matches(message, @"[\p{L}\p{N}]+").Select(m => m.Value)];
        string[] urls = [.. Regex.Matches(message, @"https?://[^\s""'<>]+").Select(m => m.Value)];
        bool Has(string word) => words.Contains(word, StringComparer.OrdinalIgnoreCase);
        TimeSpan delay = TimeSpan.FromMilliseconds(Has("slow") ? 250 : 15);
        StringBuilder text = new($"You wrote {words.Length} words and {message.Length} characters.");
        StringBuilder streamed = new();
        try
        {
            await EmitAsync("IterationStartedEvent", new IterationStartedPayload(1));
            if (ShowReasoning)
            {
                await StreamAsync($"Reading {words.Length} words, {words.Distinct(StringComparer.OrdinalIgnoreCase).Count()} of them distinct.", "ReasoningDeltaEvent", t => new ReasoningDeltaPayload(t), delay, null, ct);
            }

            if (Has("tool"))
            {
                await RunToolAsync(message, words, delay, ct);
            }

            if (Has("review"))
            {
                text.Append(' ').Append(await RunReviewAsync(words, ct));
            }

            if (Has("form"))
            {
                text.Append(' ').Append(await RunFormAsync(words, ct));
            }

            if (Has("artifact"))
            {
                string kind = words.SkipWhile(w => !w.Equals("artifact", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault()?.ToLowerInvariant() ?? "word-list";
                await EmitAsync("NativeArtifactAvailableEvent", new NativeArtifactAvailableEvent(NewId("artifact"), new NativeArtifactDescriptor(NewId("descriptor"), kind, message)));
            }

            if (Has("preview"))
            {
                await EmitAsync("ToolUseLivePreviewEvent", new ToolUseLivePreviewPayload(NewId("preview"), "viewer", NewId("session"), "/notificationhub", urls.FirstOrDefault() ?? "about:blank"));
            }

            if (Has("fail"))
            {
                await EndAsync("TurnFailedEvent", new TurnFailedPayload($"The message asked the turn to fail after {words.Length} words."));
                return;
            }

            foreach (MessageAttachmentDto attachment in attachments)
            {
                text.Append($" Attached: {attachment.OriginalName} ({store.File(attachment.FileId)?.Content.Length ?? 0} bytes).");
            }

            if (Has("slow"))
            {
                text.Append(string.Concat(Enumerable.Range(1, 10).Select(i => $" Step {i} of 10.")));
            }

            await StreamAsync(text.ToString(), "TextDeltaEvent", t => new TextDeltaPayload(t), delay, streamed, ct);
            JsonElement? blocks = Has("blocks") ? Blocks(message, words, urls) : null;
            int turnIndex;
            lock (Gate)
            {
                turnIndex = NextIndexLocked();
            }

            if (blocks is { } b)
            {
                await EmitAsync("AssistantContentEvent", new AssistantContentPayload(turnIndex, b));
            }

            // Token counts follow the text: a token for every four characters, the previous
            // context counted as cached.
            int input;
            int output = (text.Length / 4) + 1;
            int cached;
            lock (Gate)
            {
                input = (_turns.Sum(t => t.Content.Length) / 4) + 1;
                cached = Math.Min(_lastContext, input);
                (_iterations, _lastContext, _input, _output, _cached) = (_iterations + 1, input, _input + input, _output + output, _cached + cached);
                _turns.Add(new ChatTurnDto(Guid.NewGuid(), turnIndex, "assistant", text.ToString(), null, null, false, blocks));
            }

            await EmitAsync("IterationCompletedEvent", new IterationCompletedPayload(1, "end_turn", input, output, cached));
            if (Has("loop"))
            {
                await EndAsync("MaxIterationsExceededEvent", new MaxIterationsExceededPayload(1));
                return;
            }

            await EndAsync("TurnCompletedEvent", new TurnCompletedPayload(text.ToString(), 1, input, output, cached));
        }
        catch (OperationCanceledException)
        {
            lock (Gate)
            {
                if (streamed.Length > 0)
                {
                    AddTurnLocked("assistant", streamed.ToString());
                }
            }

            await EndAsync("TurnCancelledEvent", new TurnCancelledPayload("user"));
        }
        finally
        {
            End();
        }

        // The turn stops counting as running before its last event goes out, so a message sent
        // on that event is accepted.
        void End()
        {
            lock (Gate)
            {
                (_form, _formToolUseId, _formSchemaJson, _pending, _decision) = (null, null, null, null, null);
                if (_running == running)
                {
                    _running = null;
                }
            }
        }

        Task EndAsync(string eventType, object payload)
        {
            End();
            return EmitAsync(eventType, payload);
        }
    }

    private async Task RunToolAsync(string message, string[] words, TimeSpan delay, CancellationToken ct)
    {
        string toolUseId = NewId("tool");
        JsonElement arguments = JsonSerializer.SerializeToElement(new { text = message }, Json);
        AddTurn("assistant", arguments.GetRawText(), toolUseId, "count_words");
        await EmitAsync("ToolUseStartedEvent", new ToolUseStartedPayload(toolUseId, "count_words", arguments, false));
        var counts = words.GroupBy(w => w.ToLowerInvariant()).Select(g => (Word: g.Key, Count: g.Count())).ToList();
        await EmitAsync("ToolProgressEvent", new ToolProgressPayload(toolUseId, "count_words", 1, 2, $"Counted {words.Length} words"));
        await Task.Delay(delay, ct);
        string csv = "word,count\n" + string.Concat(counts.Select(c => $"{c.Word},{c.Count}\n"));
        string fileId = store.SaveFile("words.csv", "text/csv", Encoding.UTF8.GetBytes(csv));
        await EmitAsync("ToolUseFileEvent", new ToolUseFilePayload(toolUseId, fileId, "words.csv", "words.csv", "CSV", $"{counts.Count} distinct words"));
        await EmitAsync("ToolProgressEvent", new ToolProgressPayload(toolUseId, "count_words", 2, 2, "Drew the letters per word"));
        string bars = string.Concat(words.Take(20).Select((w, i) => $"<rect x=\"{i * 12}\" y=\"{100 - (w.Length * 8)}\" width=\"10\" height=\"{w.Length * 8}\" fill=\"#0d6efd\"/>"));
        string imageId = store.SaveFile("word-lengths.svg", "image/svg+xml", Encoding.UTF8.GetBytes($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"240\" height=\"100\">{bars}</svg>"));
        await EmitAsync("ToolUseImageEvent", new ToolUseImagePayload(toolUseId, imageId, "word-lengths.svg", "Letters per word", "image/svg+xml"));
        string preview = $"{words.Length} words, {counts.Count} distinct";
        AddTurn("tool", preview, toolUseId, "count_words");
        await EmitAsync("ToolUseCompletedEvent", new ToolUseCompletedPayload(toolUseId, "count_words", false, preview));
    }

    private async Task<string> RunReviewAsync(string[] words, CancellationToken ct)
    {
        string toolUseId = NewId("tool");
        List<MutationTargetV1> targets = [.. words.Where(w => !w.Equals("review", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(3).Select((w, i) => new MutationTargetV1(w, "word", (i + 1).ToString(CultureInfo.InvariantCulture)))];
        List<MutationChangeV1> changes = [.. targets.Select(t => new MutationChangeV1(t.DisplayLabel,
            JsonSerializer.SerializeToElement(t.DisplayLabel), JsonSerializer.SerializeToElement(t.DisplayLabel.ToUpperInvariant())))];
        List<string> warnings = [.. targets.Where(t => t.DisplayLabel.Length > 8).Select(t => $"\"{t.DisplayLabel}\" is a long word.")];
        MutationReviewV1 review = new($"Upper-case {targets.Count} word(s)", targets, changes, warnings);
        JsonElement arguments = JsonSerializer.SerializeToElement(new { words = targets.Select(t => t.DisplayLabel) }, Json);
        AddTurn("assistant", arguments.GetRawText(), toolUseId, "apply_change");
        await EmitAsync("ToolUseStartedEvent", new ToolUseStartedPayload(toolUseId, "apply_change", arguments, false));

        Guid operationId = Guid.NewGuid();
        TaskCompletionSource<string> decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            (_pending, _decision) = (new PendingMutationDto(operationId, toolUseId, review, "pending_review"), decision);
        }

        await EmitAsync("MutationReviewOpenedEvent", new MutationReviewOpenedPayload(operationId, toolUseId, review, "pending_review"));
        bool approved = await decision.Task.WaitAsync(ct) == "completed";
        string preview = approved ? $"Upper-cased {targets.Count} word(s)." : "The reviewer rejected the change.";
        AddTurn("tool", preview, toolUseId, "apply_change", isError: !approved);
        await EmitAsync("ToolUseCompletedEvent", new ToolUseCompletedPayload(toolUseId, "apply_change", !approved, preview));
        return approved ? "The change was approved and applied." : "The change was rejected.";
    }

    private async Task<string> RunFormAsync(string[] words, CancellationToken ct)
    {
        string toolUseId = NewId("form");
        var schema = new
        {
            fields = new object[]
            {
                new { name = "name", label = "Name", type = "text", required = true },
                new { name = "notes", label = "Notes", type = "textarea", placeholder = "Anything else" },
                new { name = "count", label = "How many", type = "number" },
                new { name = "email", label = "Email", type = "email", helpText = "Where the answer goes" },
                new { name = "date", label = "Date", type = "date" },
                new { name = "size", label = "Size", type = "select", options = new[] { "small", "medium", "large" } },
            },
            submitLabel = "Send",
            prefill = new { name = user, count = words.Length },
        };
        JsonElement schemaElement = JsonSerializer.SerializeToElement(schema, Json);
        TaskCompletionSource<Dictionary<string, object?>?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            (_form, _formToolUseId, _formSchemaJson) = (answer, toolUseId, schemaElement.GetRawText());
        }

        await EmitAsync("FormOpenedEvent", new FormOpenedPayload(toolUseId, schemaElement));
        Dictionary<string, object?>? values = await answer.Task.WaitAsync(ct);
        lock (Gate)
        {
            (_form, _formToolUseId, _formSchemaJson) = (null, null, null);
        }

        if (values is null)
        {
            await EmitAsync("FormCancelledEvent", new FormCancelledPayload(toolUseId));
            return "You cancelled the form.";
        }

        await EmitAsync("FormSubmittedEvent", new FormSubmittedPayload(toolUseId));
        return "You entered " + string.Join(", ", values.Select(v => $"{v.Key} = {v.Value}")) + ".";
    }

    /// <summary>One block of each kind, built from the message.</summary>
    private JsonElement Blocks(string message, string[] words, string[] urls)
    {
        double[] numbers = [.. Regex.Matches(message, @"\d+(\.\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture))];
        string[] distinct = [.. words.Distinct(StringComparer.OrdinalIgnoreCase)];
        string fileId = store.SaveFile("message.txt", "text/plain", Encoding.UTF8.GetBytes(message));
        object[] blocks =
        [
            new { type = "text", text = $"**{words.Length} words**, {distinct.Length} of them distinct." },
            new { type = "action-chips", choices = distinct.Take(3).Select(w => new { label = w, value = $"Tell me more about {w}" }) },
            new { type = "chart", spec = new { type = "column", title = numbers.Length > 0 ? "Numbers in your message" : "Letters per word", categories = numbers.Length > 0 ? numbers.Select((_, i) => $"#{i + 1}").ToArray() : distinct, series = new[] { new { name = "value", data = numbers.Length > 0 ? numbers : [.. distinct.Select(w => (double)w.Length)] } } } },
            new { type = "table", caption = "Words", columns = new[] { "Word", "Letters" }, rows = distinct.Select(w => new[] { w, w.Length.ToString(CultureInfo.InvariantCulture) }) },
            new { type = "citations", citations = urls.Select(u => new { url = u, title = new Uri(u).Host, snippet = "Named in your message" }) },
            new { type = "file", fileId, path = "message.txt", fileName = "message.txt", fileTypeShortName = "TXT", description = $"{message.Length} characters" },
            new { type = "artifact", descriptor = new { descriptorId = fileId, kind = "word-cloud", title = "Words of your message" } },
            new { type = "error", message = $"No answer for \"{words.LastOrDefault()}\".", detail = "The stand-in server has no assistant behind it." },
        ];
        return JsonSerializer.SerializeToElement(blocks, Json);
    }

    private async Task StreamAsync(string text, string eventType, Func<string, object> payload, TimeSpan delay, StringBuilder? streamed, CancellationToken ct)
    {
        foreach (string chunk in Regex.Split(text, "(?<= )"))
        {
            await Task.Delay(delay, ct);
            streamed?.Append(chunk);
            await EmitAsync(eventType, payload(chunk));
        }
    }

    /// <summary>Persists the event with the next sequence and sends it to the chat's group.</summary>
    private async Task EmitAsync(string eventType, object payload)
    {
        JsonElement element = JsonSerializer.SerializeToElement(payload, payload.GetType(), Json);
        DiagnosticEntry row = DiagnosticEntry.FromEnvelope(eventType, element);
        await _emit.WaitAsync();
        try
        {
            TurnLoopEventEnvelope envelope;
            lock (Gate)
            {
                long sequence = _events.Count + 1;
                _events.Add(new ChatEventDto(Guid.NewGuid(), sequence, DateTime.UtcNow, eventType, (int)row.Severity, row.Summary, element.GetRawText(), row.ToolName, row.ToolUseId));
                envelope = new TurnLoopEventEnvelope("1.0", Guid.NewGuid(), Id, sequence, DateTimeOffset.UtcNow, eventType, null, null, element);
            }

            await store.PublishAsync(envelope);
        }
        finally
        {
            _emit.Release();
        }
    }

    private void AddTurn(string role, string content, string? toolUseId = null, string? toolName = null, bool isError = false)
    {
        lock (Gate)
        {
            AddTurnLocked(role, content, toolUseId, toolName, isError);
        }
    }

    private void AddTurnLocked(string role, string content, string? toolUseId = null, string? toolName = null, bool isError = false) =>
        _turns.Add(new ChatTurnDto(Guid.NewGuid(), NextIndexLocked(), role, content, toolUseId, toolName, isError, null));

    private int NextIndexLocked() => _turns.Count == 0 ? 1 : _turns[^1].TurnIndex + 1;

    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..(prefix.Length + 9)];
}
