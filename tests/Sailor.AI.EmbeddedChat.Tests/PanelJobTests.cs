/*
 * Runs SailorChatPanel end to end against the in-process server. Each test opens a harness, types
 * or clicks as a user would, and waits on rendered markup or on the panel's IsBusy and
 * DiagnosticEvents. The server app produces the replies, so expected texts such as word and
 * character counts follow from what the test sends. The class joins the server's collection, so
 * all tests share one running server, and each binds its own new chat unless it reuses an id. Some
 * tests add a second panel, a separate HTTP client or the cuttable relay to reach states one panel
 * cannot produce.
 */
namespace Sailor.AI.EmbeddedChat.Tests;

using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Net.Http.Json;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using SailorChatHost;

/// <summary>The panel's jobs, run as a host runs them: the real REST calls and hub against the server stand-in.</summary>
[Collection(nameof(SailorServerFixture))]
public sealed class PanelJobTests(SailorServerFixture server)
{
    [Fact]
    public async Task OpensAChatSendsAMessageAndStreamsTheReply()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        Assert.Equal("New chat", h.Panel.Find(".tl-header-title").TextContent);
        Assert.Contains("Live", h.Panel.Find(".tl-conn-badge").TextContent);

        h.Send("hello world");
        // The user bubble appears right after Send, before the server replies.
        Assert.Contains("hello world", h.Panel.Find(".tl-bubble-user").TextContent);
        // "hello world" is two words and 5 + 1 + 5 = 11 characters.
        h.WaitFor(() => Assert.Contains("You wrote 2 words and 11 characters.", h.Panel.Find(".tl-bubble-assistant").TextContent));
        // The usage badge fills in once the turn reports usage.
        h.WaitFor(() => Assert.Contains("in ", h.Panel.Find(".tl-usage-badge").TextContent));

        // Diagnostics name rows by their wire names: deltas stay out, the iteration row is summarised and priced.
        h.WaitFor(() => Assert.Contains(h.Panel.Instance.DiagnosticEvents, e => e.Type == "TurnCompletedEvent"));
        Assert.DoesNotContain(h.Panel.Instance.DiagnosticEvents, e => e.Type == "TextDeltaEvent");
        // One iteration gives exactly one row.
        DiagnosticEntry iteration = Assert.Single(h.Panel.Instance.DiagnosticEvents, e => e.Type == "IterationCompletedEvent");
        Assert.StartsWith("iteration 1 done", iteration.Summary);
        Assert.Contains(" · ~$", iteration.Summary);
    }

    [Fact]
    public async Task ANewChatReplacesTheOpenOneEvenWhenTheHostRendersDuringTheLoad()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        h.SendAndWait("first chat", "You wrote");
        SailorEmbeddedSession fresh = await h.Sessions.StartNewChatAsync();
        Assert.NotEqual(h.ChatId, fresh.Bootstrap.ChatId);

        // The same new id is passed twice in a row; the panel must still settle on the new chat
        // and not on the first one.
        h.Panel.Render(p => p.Add(x => x.InitialChatId, fresh.Bootstrap.ChatId));
        h.Panel.Render(p => p.Add(x => x.InitialChatId, fresh.Bootstrap.ChatId));
        h.WaitFor(() => Assert.Equal("New chat", h.Panel.Find(".tl-header-title").TextContent));
        // The first chat's user bubble is gone, so the panel did not keep the old transcript.
        Assert.Empty(h.Panel.FindAll(".tl-bubble-user"));
        h.SendAndWait("second", "You wrote 1 words");
        // The context window's size shows in the usage line after the turn.
        h.WaitFor(() => Assert.Contains("/ 200k", h.Panel.Find(".tl-usage-context").TextContent));
    }

    [Fact]
    public async Task AFailedSendRemovesItsBubbleAndShowsTheError()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        // The reply to this message contains the action chip clicked below.
        h.SendAndWait("blocks apples", "No answer for");
        // This turn keeps running long enough for the chip to be clicked while it is busy.
        h.Send("slow");
        h.WaitFor(() => Assert.Contains("Step 1", h.Panel.Markup));

        // A chip sends while the slow turn still runs, and the server answers 409.
        h.Panel.Find(".tl-action-chip").Click();
        h.WaitForText("Failed to send message");
        // The chip's optimistic user bubble is removed once the send fails.
        Assert.DoesNotContain(h.Panel.FindAll(".tl-bubble-user"), b => b.TextContent.Contains("Tell me more about"));
    }

    [Fact]
    public async Task StopCancelsTheRunningTurn()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        h.Send("slow please");
        h.WaitFor(() => Assert.Contains("Step 1", h.Panel.Markup));
        // While a turn runs, the send button becomes a danger-styled stop button.
        h.Panel.Find(".btn-danger.tl-composer-send").Click();
        h.WaitFor(() => Assert.Equal("Cancelled by you.", h.Panel.Find(".tl-banner-error").TextContent));
        // A cancelled turn leaves the panel idle.
        Assert.False(h.Panel.Instance.IsBusy);
    }

    [Fact]
    public async Task ATurnEndsFailedOrAtItsIterationLimit()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        // "fail now" is two words, and the server then fails the turn.
        h.SendAndWait("fail now", "The message asked the turn to fail after 2 words.");
        // A failed turn's diagnostics row has Error severity.
        Assert.Equal(DiagnosticSeverity.Error, h.Panel.Instance.DiagnosticEvents.Single(e => e.Type == "TurnFailedEvent").Severity);
        h.SendAndWait("loop", "Turn ended after 1 iterations without a final response.");
        // At the iteration limit, the last assistant bubble keeps the text it streamed.
        Assert.Contains("You wrote 1 words", h.Panel.FindAll(".tl-bubble-assistant")[^1].TextContent);
    }

    [Fact]
    public async Task RenameCommitsOnEnterAndEscapeCancels()
    {
        List<EmbeddedChatMutation> mutations = [];
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.OnChatMutated, m => mutations.Add(m)));
        h.WaitForText("New chat");

        // Clicking the title switches it to an edit box.
        h.Panel.Find(".tl-header-title").Click();
        h.Panel.Find(".tl-header-title-edit").Input("Scratch");
        h.Panel.Find(".tl-header-title-edit").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        // Escape throws the typed text away and keeps the old title.
        Assert.Equal("New chat", h.Panel.Find(".tl-header-title").TextContent);

        h.Panel.Find(".tl-header-title").Click();
        h.Panel.Find(".tl-header-title-edit").Input("  Trip plan ");
        h.Panel.Find(".tl-header-title-edit").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        // The committed title is trimmed.
        h.WaitFor(() => Assert.Equal("Trip plan", h.Panel.Find(".tl-header-title").TextContent));
        // Only the committed edit reaches the host; the escaped one sent no mutation.
        Assert.Equal(new EmbeddedChatMutation(h.ChatId, EmbeddedChatMutationKind.Renamed, "Trip plan"), Assert.Single(mutations));
        // RefreshAsync runs on the renderer's dispatcher and reloads the chat, so the kept title
        // shows the rename was saved, not just drawn.
        await h.Panel.InvokeAsync(() => h.Panel.Instance.RefreshAsync());
        Assert.Equal("Trip plan", h.Panel.Find(".tl-header-title").TextContent);
    }

    [Fact]
    public async Task ArchiveAndRestoreTellTheHost()
    {
        List<EmbeddedChatMutationKind> mutations = [];
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.OnChatMutated, m => mutations.Add(m.Kind)));
        // WaitFor retries the click until the button exists. The same outline button archives,
        // then shows Restore, then restores.
        h.WaitFor(() => h.Panel.Find(".tl-header-actions .btn-outline-secondary").Click());
        h.WaitFor(() => Assert.Contains("Restore", h.Panel.Find(".tl-header-actions .btn-outline-secondary").TextContent));
        h.Panel.Find(".tl-header-actions .btn-outline-secondary").Click();
        h.WaitFor(() => Assert.Contains("Archive", h.Panel.Find(".tl-header-actions .btn-outline-secondary").TextContent));
        // The host hears both changes in order.
        Assert.Equal([EmbeddedChatMutationKind.Archived, EmbeddedChatMutationKind.Restored], mutations);
    }

    [Fact]
    public async Task ShowReasoningStreamsTheThinking()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server, configure: c => c with { EnableReasoningToggle = true });
        // The outline icon marks reasoning as off; clicking switches it to the filled icon.
        h.WaitFor(() => h.Panel.Find(".tl-header-actions .btn-outline-primary .bi-lightbulb"));
        h.Panel.Find(".tl-header-actions .btn-outline-primary").Click();
        h.WaitFor(() => h.Panel.Find(".bi-lightbulb-fill"));
        h.SendAndWait("think about it", "You wrote");
        // "think about it" is three words, which the streamed reasoning reports.
        Assert.Contains("Reading 3 words", h.Panel.Find(".tl-reasoning-body").TextContent);
    }

    [Fact]
    public async Task SlashCommandsWriteDiagnosticsAndOpenThePane()
    {
        List<RightPaneTab> tabs = [];
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.OnSelectRightPaneTab, t => tabs.Add(t)));
        h.SendAndWait("hi", "You wrote");
        IReadOnlyList<DiagnosticEntry> Rows() => h.Panel.Instance.DiagnosticEvents;

        h.Panel.Find(".tl-composer-textarea").Input("/clear");
        // This calls the composer's keyboard path directly, and the clear takes effect before the
        // call returns.
        await h.Panel.FindComponent<Composer>().Instance.SendFromKeyboardAsync();
        Assert.Empty(Rows());
        // A slash command starts no turn, so the composer stays enabled.
        Assert.False(h.Panel.Find(".tl-composer-textarea").HasAttribute("disabled"));
        h.Send("/help");
        h.WaitFor(() => Assert.Contains(Rows(), e => e.Type == "/help" && e.Summary.StartsWith("Available: /help")));
        h.Send("/cost");
        h.WaitFor(() => Assert.Contains(Rows(), e => e.Type == "/cost" && e.Summary.StartsWith("Estimated cost so far: $")));
        h.Send("/Nope");
        // Unknown commands are lowercased in the row's type and logged as warnings.
        h.WaitFor(() => Assert.Contains(Rows(), e => e.Type == "unknown command: /nope" && e.Severity == DiagnosticSeverity.Warning));
        h.Send("/diag");
        // Across the five commands, four requests for the Diagnostics tab reach the host.
        h.WaitFor(() => Assert.Equal(4, tabs.Count));
        Assert.All(tabs, t => Assert.Equal(RightPaneTab.Diagnostics, t));
        h.Panel.Find("button[title='Show files']").Click();
        // The header's files button asks the host for the Files tab.
        Assert.Equal(RightPaneTab.Files, tabs[^1]);
    }

    [Fact]
    public async Task AFormIsSubmittedOrCancelled()
    {
        // The browser sends a number as "2.5" whatever the server's culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        h.Send("form please");
        // The form opens prefilled, with the accessor's username in the name field and 2 in count.
        h.WaitFor(() => Assert.Equal("ann", h.Panel.Find("#form-field-name").GetAttribute("value")));
        Assert.Equal("2", h.Panel.Find("#form-field-count").GetAttribute("value"));
        Assert.Contains("A form is open.", h.Panel.Find(".tl-composer-hint").TextContent);
        h.Panel.Find("#form-field-size").Change("large");
        h.Panel.Find("#form-field-count").Change("2.5");
        // Even under a German culture the value keeps its dot, as the browser would send it.
        Assert.Equal("2.5", h.Panel.Find("#form-field-count").GetAttribute("value"));
        h.Panel.Find(".form-renderer form").Submit();
        // The server echoes every field in order, including the empty ones.
        h.WaitForText("You entered name = ann, notes = , count = 2.5, email = , date = , size = large.");

        h.Send("form again");
        h.WaitFor(() => h.Panel.Find(".form-actions .btn-secondary").Click());
        h.WaitForText("You cancelled the form.");
        // Cancelling removes the form from the panel.
        Assert.Empty(h.Panel.FindAll(".form-renderer"));
    }

    [Fact]
    public async Task AReviewIsApprovedOrRejected()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        h.Send("review apples");
        h.WaitFor(() => Assert.Equal("Waiting for review", h.Panel.Find(".tl-mutation-status").TextContent));
        Assert.Contains("apples", h.Panel.Find(".tl-mutation-list").TextContent);
        h.Panel.Find(".tl-mutation-actions .btn-primary").Click();
        h.WaitForText("The change was approved and applied.");
        Assert.Equal("Completed", h.Panel.Find(".tl-mutation-status").TextContent);
        // The readback shows the approved change applied.
        Assert.Contains("APPLES", h.Panel.Find(".tl-mutation-readback").TextContent);

        h.Send("review pears");
        // Single works because only the new card still offers actions; the first one is decided.
        h.WaitFor(() => h.Panel.FindAll(".tl-mutation-actions .btn-secondary").Single().Click());
        h.WaitForText("The change was rejected.");
        // The second card is the second status element.
        Assert.Equal("Rejected", h.Panel.FindAll(".tl-mutation-status")[1].TextContent);
        // The rejected tool fails, and its diagnostics row says so.
        DiagnosticEntry failed = h.Panel.Instance.DiagnosticEvents.Last(e => e.Type == "ToolUseCompletedEvent");
        Assert.Equal(DiagnosticSeverity.Error, failed.Severity);
        Assert.StartsWith("✗ apply_change", failed.Summary);
    }

    [Fact]
    public async Task ContentBlocksRenderAndAChipSendsItsValue()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        // The server answers this message with one block of each kind checked below.
        h.SendAndWait("blocks 3 5 https://example.org/a", "No answer for");
        Assert.Contains("7 words", h.Panel.Find(".tl-bubble-assistant strong").TextContent);
        Assert.Single(h.Panel.FindAll(".sm-chartblock-host"));
        Assert.Equal("Word", h.Panel.Find(".tl-content-table th").TextContent);
        Assert.Equal("https://example.org/a", h.Panel.Find(".tl-content-citation a").GetAttribute("href"));
        Assert.Equal("message.txt", h.Panel.Find(".tl-chat-file-name").TextContent);
        Assert.Equal("word-cloud", h.Panel.Find(".tl-native-artifact-kind").TextContent);
        Assert.Contains("No answer for \"a\".", h.Panel.Find(".tl-content-error").TextContent);

        h.Panel.Find(".tl-action-chip").Click();
        // The chip's message becomes the chat's second user bubble.
        h.WaitFor(() => Assert.Equal("Tell me more about blocks", h.Panel.FindAll(".tl-bubble-user")[1].TextContent.Trim()));
    }

    [Fact]
    public async Task AToolsFileDownloadsAndItsImagePreviewsAndEnlarges()
    {
        using PanelHarness h = await PanelHarness.OpenAsync(server);
        // The tool counts the words of the message, and the CSV below lists "tool" twice and
        // "time" once.
        h.SendAndWait("tool time tool", "You wrote");
        h.WaitFor(() => Assert.Equal("done", h.Panel.Find(".tl-tool-chip-status").TextContent));
        Assert.Equal("count_words", h.Panel.Find(".tl-tool-chip-name").TextContent);
        // The image appears only after the tool finishes, so the click is retried; clicking
        // enlarges it.
        h.WaitFor(() => h.Panel.Find(".tl-chat-image-img").Click());
        Assert.StartsWith("data:image/svg+xml;base64,", h.Panel.Find(".tl-chat-image-img").GetAttribute("src"));
        Assert.Contains("tl-chat-image-expanded", h.Panel.Find(".tl-chat-image-figure").ClassName);

        h.Panel.Find(".tl-chat-file-btn").Click();
        h.WaitFor(() =>
        {
            // The download goes through the sailorDownload JS call, with the name, the base64
            // content and the MIME type as its arguments.
            var download = h.Context.JSInterop.VerifyInvoke("sailorDownload");
            Assert.Equal("words.csv", download.Arguments[0]);
            Assert.Equal("word,count\ntool,2\ntime,1\n", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)download.Arguments[1]!)));
            Assert.Equal("text/csv", download.Arguments[2]);
        });
    }

    [Fact]
    public async Task AttachmentsUploadThroughTheHostAndTheCapIsReported()
    {
        List<string> errors = [];
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.NotificationSink, new Sink(errors)));
        h.WaitFor(() => h.Panel.FindComponent<InputFile>());
        // "hello" is five bytes, which the reply reports after the send.
        h.Panel.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("hello", "notes.txt"));
        h.WaitFor(() => Assert.Equal("notes.txt", h.Panel.Find(".tl-composer-chip-label").TextContent));
        h.SendAndWait("see file", "Attached: notes.txt (5 bytes).");

        // The limit is 50 × 1024 × 1024 bytes, so one byte more is refused, and the sink gets
        // exactly one error.
        h.Panel.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[(50 * 1024 * 1024) + 1], "big.bin"));
        h.WaitFor(() => Assert.Contains("exceeds the maximum size of 50 MB", Assert.Single(errors)));

        // More than ten files at once fail as one batch, reported like the rest.
        h.Panel.FindComponent<InputFile>().UploadFiles([.. Enumerable.Range(1, 11).Select(i => InputFileContent.CreateFromText("x", $"f{i}.txt"))]);
        h.WaitFor(() => Assert.StartsWith("Failed to attach files: ", errors[^1]));
    }

    [Fact]
    public async Task NativeArtifactsUseTheHostRendererElseTheFallbackCard()
    {
        NativeArtifactRendererRegistry renderers = new();
        // Only kinds with a registered renderer use it; other kinds get the fallback card.
        renderers.Register(new WordListRenderer());
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.ArtifactRendererRegistry, renderers));
        h.SendAndWait("artifact", "You wrote");
        h.WaitFor(() => Assert.Equal("artifact", h.Panel.Find(".word-list li").TextContent));
        // No renderer is registered for "sketch", so the fallback card shows the kind and uses the
        // message as the title.
        h.SendAndWait("artifact sketch", "You wrote");
        h.WaitFor(() => Assert.Equal("sketch", h.Panel.Find(".tl-native-artifact-kind").TextContent));
        Assert.Equal("artifact sketch", h.Panel.Find(".tl-native-artifact-title").TextContent);
    }

    [Fact]
    public async Task TheLivePreviewShowsUntilDismissed()
    {
        // The host's fragment renders a button whose click calls Dismiss and whose text is the
        // preview's kind and target.
        RenderFragment<EmbeddedLivePreviewContext> preview = context => builder =>
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "live-preview");
            builder.AddAttribute(2, "onclick", context.Dismiss);
            builder.AddContent(3, $"{context.Preview?.Kind} {context.Preview?.TargetUrl}");
            builder.CloseElement();
        };
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.LivePreviewContent, preview));
        h.SendAndWait("preview https://example.org/live", "You wrote");
        h.WaitFor(() => Assert.Equal("viewer https://example.org/live", h.Panel.Find(".live-preview").TextContent));
        h.Panel.Find(".live-preview").Click();
        // After Dismiss, the panel stops rendering the preview.
        h.WaitFor(() => Assert.Empty(h.Panel.FindAll(".live-preview")));
    }

    [Fact]
    public async Task ALateOpenHydratesThenCatchesUpWithoutDuplicates()
    {
        using PanelHarness first = await PanelHarness.OpenAsync(server);
        // A sixty-word message gives the reply enough length for a second panel to open while it
        // streams.
        string message = string.Join(' ', Enumerable.Range(1, 60).Select(i => $"w{i}"));
        first.Send(message);
        // Waits for an iteration row, so the turn is under way before the second panel opens.
        first.WaitFor(() => Assert.Contains("Iteration", string.Concat(first.Panel.Instance.DiagnosticEvents.Select(e => e.Type))));

        // A second panel opens the same chat while the reply still streams.
        using PanelHarness second = await PanelHarness.OpenAsync(server, chatId: first.ChatId);
        second.WaitFor(() =>
        {
            Assert.Contains("You wrote 60 words", Assert.Single(second.Panel.FindAll(".tl-bubble-assistant")).TextContent);
            Assert.False(second.Panel.Instance.IsBusy);
        });
        // History plus live events give one user bubble, one assistant bubble and one completion,
        // with no duplicates.
        Assert.Single(second.Panel.FindAll(".tl-bubble-user"));
        Assert.Contains(second.Panel.Instance.DiagnosticEvents, e => e.Type == "IterationStartedEvent");
        Assert.Single(second.Panel.Instance.DiagnosticEvents, e => e.Type == "TurnCompletedEvent");
    }

    [Fact]
    public async Task AfterADroppedConnectionTheMissedTurnReplaysOnce()
    {
        using CuttableRelay relay = new(server.BaseUri);
        using PanelHarness h = await PanelHarness.OpenAsync(server, sailor: relay.BaseUri);
        // Refusing new connections before cutting the open ones keeps the panel from reconnecting
        // at once.
        relay.Accepting = false;
        relay.Cut();
        h.WaitFor(() => Assert.Contains("Reconnecting", h.Panel.Find(".tl-conn-badge").TextContent));

        // Another tab of the same user sends a message while this panel is cut off.
        SailorEmbeddedSession session = await h.Sessions.GetOrRefreshAsync(new EmbeddedSessionRequest(EmbeddedSessionRefreshReason.ExpiredToken, h.ChatId), CancellationToken.None);
        using HttpClient other = new() { BaseAddress = server.BaseUri };
        // The session's current token authorizes the separate client, as another tab of the same
        // user would be.
        other.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        (await other.PostAsJsonAsync($"api/Chats/{h.ChatId}/messages", new SendMessageRequestDto("while away", null))).EnsureSuccessStatusCode();
        // Polls until the server reports an iteration, so the missed turn has progressed before
        // the panel reconnects.
        while ((await other.GetFromJsonAsync<ChatDetailsDto>($"api/Chats/{h.ChatId}"))!.TotalIterations == 0)
        {
            await Task.Delay(50);
        }

        // Accepting again lets the reconnect through, and the missed turn must replay into exactly
        // one assistant bubble.
        relay.Accepting = true;
        h.WaitFor(() =>
        {
            Assert.Contains("Live", h.Panel.Find(".tl-conn-badge").TextContent);
            Assert.Contains("You wrote 2 words", Assert.Single(h.Panel.FindAll(".tl-bubble-assistant")).TextContent);
        });
        Assert.Single(h.Panel.Instance.DiagnosticEvents, e => e.Type == "TurnCompletedEvent");
    }

    [Fact]
    public async Task ATokenTheServerRefusesEndsTheSession()
    {
        List<EmbeddedChatFatalError> fatal = [];
        using PanelHarness h = await PanelHarness.OpenAsync(server, p => p.Add(x => x.OnFatalError, e => fatal.Add(e)), tokenLifetime: TimeSpan.FromSeconds(2));
        // Waiting longer than the two-second token lifetime lets the token expire.
        await Task.Delay(TimeSpan.FromSeconds(3));
        // Clicking archive makes a request with the expired token, which the server refuses.
        h.WaitFor(() => h.Panel.Find(".tl-header-actions .btn-outline-secondary").Click());
        h.WaitFor(() =>
        {
            // The host gets one fatal error, and the panel shows the matching banner.
            Assert.Equal("session_expired", Assert.Single(fatal).Code);
            Assert.Equal("Your session has expired.", h.Panel.Find(".tl-banner-error").TextContent);
        });
    }

    [Fact]
    public void WithoutAChatThePanelShowsTheEmptyPane()
    {
        using BunitContext context = PanelHarness.CreateContext(server.BaseUri);
        // Without an InitialChatId, the panel renders its empty pane.
        IRenderedComponent<SailorChatPanel> panel = context.Render<SailorChatPanel>();
        Assert.Contains("Select a chat to get started.", panel.Markup);
    }

    /// <summary>
    /// Collects the panel's error notifications so the attachment test can check them.
    /// </summary>
    private sealed class Sink(List<string> errors) : IUserNotificationSink
    {
        public Task ErrorAsync(string message)
        {
            errors.Add(message);
            return Task.CompletedTask;
        }
    }
}
