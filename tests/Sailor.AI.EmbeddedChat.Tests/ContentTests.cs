/*
 * Renders the chat's content components in bUnit and checks their markup; it also checks the
 * download-naming resolver, which needs no rendering. The class derives from BunitContext, so all
 * its tests use one loose JS interop that answers chart and other JS calls while still recording
 * them. The block test reads a mixed JSON array through ContentBlockCodec and passes the result to
 * the assistant bubble, so codec filtering and per-kind rendering are checked together. The review
 * card test renders the card again with an outcome to see it switch from decision buttons to
 * results.
 */
namespace Sailor.AI.EmbeddedChat.Tests;

using System.Text;
using System.Text.Json;
using Bunit;
using Sailor.AI.EmbeddedChat.Contracts.Content;
using Sailor.AI.Integration.Contracts;
using Sailor.AI.Integration.Contracts.Mutations;

/// <summary>Content blocks, download naming and the review card's text.</summary>
public sealed class ContentTests : BunitContext
{
    public ContentTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    [Fact]
    public void EachBlockKindRendersAndUnknownOrMalformedEntriesAreSkipped()
    {
        using JsonDocument json = JsonDocument.Parse("""
            [
              { "type": "text", "text": "**bold**" },
              { "type": "action-chips", "choices": [ { "label": "Yes", "value": "yes please" } ] },
              { "type": "chart", "spec": { "type": "line", "series": [ { "name": "a", "data": [1, 2] } ] } },
              { "type": "table", "caption": "Cap", "columns": [ "A", "[B](javascript:alert(1))" ], "rows": [ [ "1" ], [ "2", "3", "4" ] ] },
              { "type": "citations", "citations": [ { "url": "https://example.org", "title": "Ex" }, { "url": "javascript:alert(1)", "title": "Bad" } ] },
              { "type": "error", "message": "Oops", "detail": "more" },
              { "type": "file", "fileId": "f1", "fileName": "a.pdf", "fileTypeShortName": "PDF" },
              { "type": "artifact", "descriptor": { "descriptorId": "d", "kind": "plan", "title": "Plan" } },
              { "type": "video", "url": "x" },
              { "type": "text" },
              { "type": "file", "fileName": "no-id.txt" },
              { "text": "no type" },
              42
            ]
            """);
        // Of the thirteen entries, five are dropped: an unknown type, a text block without text, a
        // file block without a fileId, an entry without a type, and a bare number.
        IReadOnlyList<ContentBlock> blocks = ContentBlockCodec.ReadBlocks(json.RootElement);
        Assert.Equal(["text", "action-chips", "chart", "table", "citations", "error", "file", "artifact"], blocks.Select(b => b.Kind));
        // A root that is an object rather than an array yields no blocks.
        Assert.Empty(ContentBlockCodec.ReadBlocks(JsonDocument.Parse("""{ "type": "text", "text": "x" }""").RootElement));

        List<string> clicked = [];
        IRenderedComponent<AssistantTextBubble> bubble = Render<AssistantTextBubble>(p => p
            .Add(x => x.Content, "ignored when blocks exist")
            .Add(x => x.Blocks, blocks)
            .Add(x => x.OnChipClicked, v => clicked.Add(v)));

        // Once Blocks is set, the plain Content string is not rendered.
        Assert.DoesNotContain("ignored", bubble.Markup);
        Assert.Equal("bold", bubble.Find(".markdown-content strong").TextContent);
        bubble.Find(".tl-action-chip").Click();
        // The chip sends its value, not its label.
        Assert.Equal(["yes please"], clicked);
        Assert.Single(bubble.FindAll(".sm-chartblock"));
        // Rows are cut or padded to the header's width.
        Assert.Equal(["1", "", "2", "3"], bubble.FindAll(".tl-content-table td").Select(td => td.TextContent));
        // With two header columns, the row ["1"] becomes "1","" and the row ["2","3","4"] becomes
        // "2","3". The header's link with a javascript scheme keeps its text but gets the href
        // "#".
        Assert.Equal("#", bubble.Find(".tl-content-table th a").GetAttribute("href"));
        // Only the citation with a web address renders as a link.
        Assert.Equal("https://example.org", Assert.Single(bubble.FindAll(".tl-content-citation a")).GetAttribute("href"));
        Assert.Contains("Oops", bubble.Find(".tl-content-error").TextContent);
        Assert.Equal("a.pdf", bubble.Find(".tl-chat-file-name").TextContent);
        Assert.Equal("plan", bubble.Find(".tl-native-artifact-kind").TextContent);

        // A legacy chart still draws when a label is a number and later entries lack points or are not objects.
        IRenderedComponent<ChartBlock> legacy = Render<ChartBlock>(p => p.Add(x => x.Json,
            """{ "series": [ { "label": 7, "points": [ { "capturedAt": "2026-01-01T00:00:00Z", "numericValue": 3 } ] }, { "label": "none" }, 5 ] }"""));
        Assert.Single(legacy.FindAll(".sm-chartblock"));
        // The chart spec is the call's second argument, and the series with the numeric label
        // comes out named (unnamed).
        Assert.Contains("\"name\":\"(unnamed)\"", (string)JSInterop.Invocations["sailorCharts.render"][^1].Arguments[1]!);
    }

    [Fact]
    public void MarkdownFramesTablesOpensExternalLinksInANewTabAndEscapesHtml()
    {
        IRenderedComponent<MarkdownRenderer> markdown = Render<MarkdownRenderer>(p => p.Add(x => x.Source,
            "**Totals**\n| a | b |\n|---|---|\n| 1 | 2 |\nAfter [site](https://example.org) and [here](/local) <script>x</script> [bad](JavaScript:alert(1))"));

        // A markdown table is wrapped in a frame and a scrolling wrap, and its cells keep their
        // text.
        Assert.Equal(["1", "2"], markdown.FindAll(".md-table-frame .md-table-wrap table.markdown-table td").Select(td => td.TextContent));
        // Each framed table gets one expand control as a direct child.
        Assert.Single(markdown.FindAll(".md-table-frame > .md-table-expand"));
        Assert.Equal("_blank", markdown.Find("a[href='https://example.org']").GetAttribute("target"));
        // Only the absolute external link opens in a new tab; the local path keeps no target.
        Assert.Null(markdown.Find("a[href='/local']").GetAttribute("target"));
        // Raw HTML in the source is escaped, so no script element is created.
        Assert.Empty(markdown.FindAll("script"));
        // The scheme check ignores case, so the JavaScript link also gets "#".
        Assert.Equal("#", markdown.Find("a:last-of-type").GetAttribute("href"));
    }

    [Fact]
    public void AToolChipShowsProgressOnlyWhileRunningAndExpandsToArgumentsAndResult()
    {
        IRenderedComponent<ToolUseChip> chip = Render<ToolUseChip>(p => p
            .Add(x => x.ToolName, "search")
            .Add(x => x.Status, ToolUseStatus.Running)
            .Add(x => x.Progress, new ToolProgressSnapshot(30, 120, "page 3"))
            .Add(x => x.Arguments, JsonSerializer.SerializeToElement(new { q = "cats" }))
            .Add(x => x.ResultPreview, "3 hits"));

        // Progress 30 of 120 gives 30 / 120 = 0.25, drawn as a 25% fill.
        Assert.Equal("width: 25%", chip.Find(".tl-tool-chip-progress-fill").GetAttribute("style"));
        Assert.Equal("page 3", chip.Find(".tl-tool-chip-progress-text").TextContent);
        chip.Find(".tl-tool-chip-header").Click();
        // Arguments are shown as indented JSON, with a space after each colon.
        Assert.Contains("\"q\": \"cats\"", chip.Find(".tl-tool-chip-args-body").TextContent);
        Assert.Equal("3 hits", chip.Find(".tl-tool-chip-result").TextContent);

        // Rendering again with only Status changed keeps the other parameters, and a non-running
        // status hides the progress bar.
        chip.Render(p => p.Add(x => x.Status, ToolUseStatus.Error));
        Assert.Empty(chip.FindAll(".tl-tool-chip-progress"));
        Assert.Equal(("failed", "tl-tool-chip tl-tool-error"), (chip.Find(".tl-tool-chip-status").TextContent, chip.Find("div").ClassName));
    }

    [Fact]
    public void DownloadNamesAndTypesFollowBytesThenHintThenExtension()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A];
        // Per the test's name, the bytes decide the type over the image/gif hint. The name is the
        // last segment of the path.
        Assert.Equal(("shot.png", "image/png"), DownloadFileNaming.Resolve(null, "tmp/out/shot.png", png, "image/gif"));
        // A name without an extension gets the one matching the detected type.
        Assert.Equal(("report.png", "image/png"), DownloadFileNaming.Resolve("report", "id-1", png));
        Assert.Equal(("a.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"), DownloadFileNaming.Resolve("a.docx", null, "PK\u0003\u0004xx"u8));
        // The same leading bytes give a docx when the name says so and a zip otherwise, so for
        // this signature the extension refines the type.
        Assert.Equal(("b.zip", "application/zip"), DownloadFileNaming.Resolve("b", null, "PK\u0003\u0004xx"u8));
        // The name is trimmed before use.
        Assert.Equal(("c.pdf", "application/pdf"), DownloadFileNaming.Resolve(" c ", null, "%PDF-1.7"u8));
        // Backslash paths also yield their last segment.
        Assert.Equal(("pic.svg", "image/svg+xml"), DownloadFileNaming.Resolve(null, @"C:\x\pic.svg", "<svg/>"u8, "image/svg+xml"));
        Assert.Equal(("words.csv", "text/csv"), DownloadFileNaming.Resolve("words.csv", null, "a,b"u8));
        // Without a name or a path, text content falls back to download.txt.
        Assert.Equal(("download.txt", "text/plain"), DownloadFileNaming.Resolve(null, null, "hello\n"u8));
        // Bytes that are not recognized give octet-stream, and the bare name gets no extension.
        Assert.Equal(("blob", "application/octet-stream"), DownloadFileNaming.Resolve(null, "blob", new byte[] { 0, 1, 2 }));
    }

    [Fact]
    public void TheReviewCardShowsItsLocalisedTextAndSendsTheDecision()
    {
        // The single change has no new value, which the card shows as a dash.
        MutationReviewV1 review = new("Rename", [new MutationTargetV1("Doc 1", "document", "7")],
            [new MutationChangeV1("Title", JsonSerializer.SerializeToElement("Old"), null)], ["Careful"]);
        List<MutationReviewDecision> decisions = [];
        Guid operation = Guid.NewGuid();
        IRenderedComponent<MutationReviewCard> card = Render<MutationReviewCard>(p => p
            .Add(x => x.Card, new MutationReviewCardState(operation, "t1", review, "PendingReview", null))
            .Add(x => x.OnDecision, d => decisions.Add(d)));

        Assert.Equal("Waiting for review", card.Find(".tl-mutation-status").TextContent);
        Assert.Equal(["Targets", "Changes", "Warnings"], card.FindAll("strong").Select(s => s.TextContent));
        Assert.Equal("—", card.Find(".tl-mutation-after").TextContent);
        // The secondary button rejects, and the decision carries the operation id.
        card.Find(".btn-secondary").Click();
        Assert.Equal(new MutationReviewDecision(operation, "reject"), Assert.Single(decisions));

        // The state and item statuses are snake_case strings, which the card turns into readable
        // text.
        card.Render(p => p.Add(x => x.Card, new MutationReviewCardState(operation, "t1", review, "partially_succeeded",
            new MutationOutcomeV1("partially_succeeded", "Half", "E42", [new MutationOutcomeItemV1("document", "7", "in_progress", null, null)]))));
        Assert.Equal("Partially completed", card.Find(".tl-mutation-status").TextContent);
        Assert.Contains("Error code: E42", card.Find(".tl-mutation-outcome").TextContent);
        Assert.Contains("in progress", card.Find(".tl-mutation-outcome li").TextContent);
        // Once an outcome is shown, the approve and reject buttons are gone.
        Assert.Empty(card.FindAll(".tl-mutation-actions"));
    }
}
