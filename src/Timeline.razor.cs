using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace Sailor.AI.EmbeddedChat
{
    /// <summary>
    /// <para>
    /// The conversation timeline. Wraps a <see cref="ChatViewModel"/>'s
    /// turns and renders one child component per role:
    /// </para>
    /// <list type="bullet">
    /// <item><description><c>user</c> → <see cref="UserBubble"/></description></item>
    /// <item><description><c>assistant</c> → <see cref="AssistantTextBubble"/></description></item>
    /// <item><description><c>tool</c> (paired with assistant turn via ToolUseId) → <see cref="ToolUseChip"/> attached to the assistant turn</description></item>
    /// <item><description>unpaired <c>tool</c> → <see cref="ToolResultBubble"/></description></item>
    /// <item><description><c>mutation</c> → <see cref="MutationReviewCard"/></description></item>
    /// </list>
    /// <para>
    /// Owns the modal <see cref="FormRenderer"/> host: when
    /// <see cref="ChatViewModel.OpenFormToolUseId"/> is set the form is
    /// rendered below the streaming-turn bubble, so the in-flight
    /// assembly visual remains visible above the form.
    /// </para>
    /// </summary>
    public class Timeline : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Captured during the first render, so it is only valid from OnAfterRenderAsync onward.
        /// That is why the observer is wired there and not earlier.
        /// </summary>
        private ElementReference _timelineRef;
        /// <summary>
        /// Set from JS through OnNewContentBelowChanged and cleared by ScrollToBottomAsync.
        /// </summary>
        private bool _newContentBelow;
        private DotNetObjectReference<Timeline>? _selfRef;
        /// <summary>
        /// Null until observer setup succeeds. It stays null if the JS call throws, and every use
        /// checks for that.
        /// </summary>
        private IJSObjectReference? _scrollObserver;

        /// <summary>JS interop, injected.</summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;

        /// <inheritdoc/>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tl-timeline-shell");

            // This element is the one handed to the JS observer through _timelineRef.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tl-timeline");
            builder.AddElementReferenceCapture(4, value => _timelineRef = value);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "tl-timeline-content");

            // Each turn is added as its own fragment. The keys set inside RenderTurn let the diff
            // keep component instances, and their local state such as a chip's expanded flag, when
            // turns are inserted.
            foreach (var turn in ViewModel.Turns)
            {
                builder.AddContent(7, RenderTurn(turn));
            }

            // The streaming turn is drawn after all committed turns, so it always sits last.
            if (ViewModel.StreamingTurn is { } streamingTurn)
            {
                builder.AddContent(8, RenderTurn(streamingTurn));
            }

            // Emitted after the streaming turn so the form appears below it and the in-flight
            // bubble stays in view.
            if (ViewModel.OpenFormToolUseId is { } formToolUseId)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "tl-form-host");
                builder.OpenComponent<FormRenderer>(11);
                builder.AddComponentParameter(12, "ToolUseId", formToolUseId);
                builder.AddComponentParameter(13, "Schema", ViewModel.OpenFormSchema);
                builder.AddComponentParameter(14, "OnSubmit", EventCallback.Factory.Create<FormRenderer.FormSubmission>(this, OnFormSubmit));
                builder.AddComponentParameter(15, "OnCancel", EventCallback.Factory.Create<string>(this, OnFormCancel));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The error banner takes the place of the busy indicator; the two never show together.
            if (ViewModel.LastError is { } lastError)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "tl-banner tl-banner-error");
                builder.AddContent(18, lastError);
                builder.CloseElement();
            }
            else if (ViewModel.IsBusy && ViewModel.StreamingTurn is null)
            {
                // Shown only while busy with no streaming turn, since a streaming bubble already
                // shows activity.
                builder.AddMarkupContent(19, "<div class=\"tl-busy-indicator\">Thinking…</div>");
            }

            builder.CloseElement();
            builder.CloseElement();

            // The pill is a sibling of the tl-timeline element inside the shell, not part of the
            // observed content.
            if (_newContentBelow)
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "class", "tl-new-below-pill");
                // An EventCallback bound to this component re-renders it after the handler
                // returns, which is what removes the pill on click.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScrollToBottomAndClear));
                builder.AddContent(24, "New messages ↓");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>JS-invokable callback; fires when the timeline scroll observer detects content below the viewport.</summary>
        [JSInvokable]
        public Task OnNewContentBelowChanged(bool show)
        {
            // Skipping unchanged values keeps repeated observer notifications from forcing
            // re-renders.
            if (_newContentBelow == show)
                return Task.CompletedTask;
            _newContentBelow = show;
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>Scroll the timeline to its bottom and clear the unread pill.</summary>
        public async Task ScrollToBottomAsync()
        {
            try
            {
                if (_scrollObserver is not null)
                {
                    await _scrollObserver.InvokeVoidAsync("scrollToBottom");
                }
            }
            catch
            {
                // Intentionally empty: best-effort only. In Blazor Server prerender
                // the JS interop window isn't available, and in WASM/Server
                // circuit teardown the JS realm may not respond either — both are
                // non-fatal for "scroll to bottom" UX.
            }
            // Cleared even when the JS call fails or no observer exists. There is no
            // StateHasChanged here: the click path re-renders through its EventCallback, and other
            // callers see the change on the next render.
            _newContentBelow = false;
        }

        private Task ScrollToBottomAndClear() => ScrollToBottomAsync();

        /// <inheritdoc/>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Set up only once, after the element reference has been populated; a second setup
            // would replace _scrollObserver without disposing the first.
            if (firstRender)
            {
                // Wire up the scroll observer once the DOM is realized.
                _selfRef = DotNetObjectReference.Create(this);
                try
                {
                    // If this throws, _scrollObserver stays null, but _selfRef was already created
                    // and is still released in DisposeAsync.
                    _scrollObserver = await JS.InvokeAsync<IJSObjectReference>(
                        "toolLoopChat.observeTimeline", _timelineRef, _selfRef, 60);
                    // DisposeAsync clears _selfRef. If it ran during the await, it found no
                    // observer yet, so the observer that just arrived is disposed here.
                    if (_selfRef is null) await DisposeAsync();
                }
                catch
                {
                    // Intentionally empty: observer setup is best-effort; the timeline
                    // still works without the new-content-below pill if the JS module
                    // is missing or the DOM realm isn't available.
                }
            }
        }

        /// <inheritdoc/>
        public async ValueTask DisposeAsync()
        {
            // JS-side dispose runs before the handle is released, and _selfRef is released last,
            // so callbacks stop before the .NET reference goes away.
            if (_scrollObserver is not null)
            {
                try
                {
                    await _scrollObserver.InvokeVoidAsync("dispose");
                }
                catch
                {
                    // Intentionally empty: the JS realm may already be gone.
                }
                // A separate try, so a failed JS dispose still releases the handle.
                try
                {
                    await _scrollObserver.DisposeAsync();
                }
                catch
                {
                    // Intentionally empty: the JS realm may already be gone.
                }
                _scrollObserver = null;
            }
            // Released whether or not observer setup succeeded.
            _selfRef?.Dispose();
            _selfRef = null;
        }

        /// <summary>
        /// Must be set: rendering dereferences it with no null check.
        /// </summary>
        [Parameter, EditorRequired] public ChatViewModel ViewModel { get; set; } = default!;

        /// <summary>Form submit callback. (toolUseId, payload) → host's resume RPC.</summary>
        [Parameter] public EventCallback<FormRenderer.FormSubmission> OnFormSubmit { get; set; }

        /// <summary>Form cancel callback.</summary>
        [Parameter] public EventCallback<string> OnFormCancel { get; set; }

        /// <summary>Mutation review decision callback.</summary>
        [Parameter] public EventCallback<MutationReviewDecision> OnMutationDecision { get; set; }

        /// <summary>
        /// Bubbled from <see cref="AssistantTextBubble"/>
        /// when a follow-up chip is clicked, so the host page can
        /// initiate the follow-up turn.
        /// </summary>
        [Parameter] public EventCallback<string> OnChipClicked { get; set; }

        /// <summary>
        /// Optional file-transfer bridge supplied by the host page.
        /// Passed to every <see cref="ChatImage"/>, <see cref="ChatFile"/>
        /// and <see cref="AssistantTextBubble"/> the timeline renders.
        /// </summary>
        [Parameter] public Sailor.AI.EmbeddedChat.Contracts.Sessions.IEmbeddedFileTransfer? FileTransfer { get; set; }

        /// <summary>
        /// Source-native artifact renderer registry threaded through the
        /// timeline into every <see cref="AssistantTextBubble"/>.
        /// </summary>
        [Parameter] public Sailor.AI.EmbeddedChat.Contracts.Rendering.INativeArtifactRendererRegistry? ArtifactRendererRegistry { get; set; }

        /// <summary>
        /// Role strings are matched exactly. Components are keyed by the TurnViewModel instance, so
        /// one instance should not be rendered twice among the same siblings.
        /// </summary>
        private RenderFragment RenderTurn(TurnViewModel turn) => builder =>
        {
            switch (turn.Role)
            {
                // A mutation turn without a MutationReview renders nothing.
                case "mutation":
                    if (turn.MutationReview is { } mutation)
                    {
                        builder.OpenComponent<MutationReviewCard>(25);
                        builder.AddComponentParameter(26, "Card", mutation);
                        builder.AddComponentParameter(27, "OnDecision", EventCallback.Factory.Create<MutationReviewDecision>(this, OnMutationDecision));
                        builder.SetKey(turn);
                        builder.CloseComponent();
                    }
                    break;

                case "user":
                    builder.OpenComponent<UserBubble>(28);
                    builder.AddComponentParameter(29, "Content", turn.Content);
                    builder.SetKey(turn);
                    builder.CloseComponent();
                    break;

                case "assistant":
                    // A standalone tool_use turn (role=assistant + ToolUseId set) renders
                    // as a tool chip followed by any images and files the tool produced.
                    if (!string.IsNullOrEmpty(turn.ToolUseId))
                    {
                        // Images and Files are rendered only in this tool-use branch; the text
                        // bubble below is not given them.
                        builder.OpenComponent<ToolUseChip>(30);
                        // A missing ToolName shows as "(unnamed)".
                        builder.AddComponentParameter(31, "ToolName", turn.ToolName ?? "(unnamed)");
                        builder.AddComponentParameter(32, "Status", turn.ToolStatus);
                        // Looked up again on every render; FindResultContent decides which source
                        // wins.
                        builder.AddComponentParameter(33, "ResultPreview", FindResultContent(turn.ToolUseId));
                        builder.AddComponentParameter(34, "IsError", turn.IsError);
                        builder.AddComponentParameter(35, "Progress", turn.LatestProgress);
                        builder.AddComponentParameter(36, "Arguments", turn.ToolArguments);
                        builder.AddComponentParameter(37, "ArgumentsTruncated", turn.ToolArgumentsTruncated);
                        builder.SetKey(turn);
                        builder.CloseComponent();

                        if (turn.Images.Count > 0)
                        {
                            builder.OpenElement(38, "div");
                            builder.AddAttribute(39, "class", "tl-chat-image-strip");
                            foreach (var image in turn.Images)
                            {
                                builder.OpenComponent<ChatImage>(40);
                                builder.AddComponentParameter(41, "Image", image);
                                builder.AddComponentParameter(42, "FileTransfer", FileTransfer);
                                // FileIds must be unique within one turn, because Blazor throws on
                                // duplicate sibling keys.
                                builder.SetKey(image.FileId);
                                builder.CloseComponent();
                            }
                            builder.CloseElement();
                        }
                        if (turn.Files.Count > 0)
                        {
                            builder.OpenElement(43, "div");
                            builder.AddAttribute(44, "class", "tl-chat-file-strip");
                            foreach (var file in turn.Files)
                            {
                                builder.OpenComponent<ChatFile>(45);
                                builder.AddComponentParameter(46, "File", file);
                                builder.AddComponentParameter(47, "FileTransfer", FileTransfer);
                                // Falls back to Path when FileId is null, and the resulting key
                                // must still be unique within the turn.
                                builder.SetKey(file.FileId ?? file.Path);
                                builder.CloseComponent();
                            }
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        builder.OpenComponent<AssistantTextBubble>(48);
                        builder.AddComponentParameter(49, "Content", turn.Content);
                        builder.AddComponentParameter(50, "Blocks", turn.Blocks);
                        builder.AddComponentParameter(51, "Reasoning", turn.Reasoning);
                        builder.AddComponentParameter(52, "Streaming", turn.IsStreaming);
                        builder.AddComponentParameter(53, "FileTransfer", FileTransfer);
                        builder.AddComponentParameter(54, "ArtifactRendererRegistry", ArtifactRendererRegistry);
                        builder.AddComponentParameter(55, "OnChipClicked", EventCallback.Factory.Create<string>(this, OnChipClicked));
                        builder.SetKey(turn);
                        builder.CloseComponent();
                    }
                    break;

                case "tool":
                    // If an assistant turn carries the same ToolUseId, the
                    // result will be shown inside its ToolUseChip; skip standalone
                    // rendering. Otherwise (e.g. tool result with no paired
                    // tool_use, which shouldn't happen but defensive), render
                    // standalone.
                    if (!HasMatchingAssistantToolUse(turn.ToolUseId))
                    {
                        // Reached when ToolUseId is null or empty, or when no committed assistant
                        // turn carries it. That includes a pair that exists only as the streaming
                        // turn.
                        builder.OpenComponent<ToolResultBubble>(56);
                        builder.AddComponentParameter(57, "Content", turn.Content);
                        builder.AddComponentParameter(58, "ToolUseId", turn.ToolUseId);
                        builder.AddComponentParameter(59, "IsError", turn.IsError);
                        builder.SetKey(turn);
                        builder.CloseComponent();
                    }
                    break;

                case "extension":
                    // The Content slot is a consumer-supplied RenderFragment.
                    var extContent = turn.ExtensionContent;
                    // A null fragment renders nothing, not even the wrapper div.
                    if (extContent is not null)
                    {
                        builder.OpenElement(60, "div");
                        builder.AddAttribute(61, "class", "tl-extension-block");
                        builder.SetKey(turn);
                        builder.AddContent(62, extContent);
                        builder.CloseElement();
                    }
                    break;

                default:
                    // Unknown role — render as plain text so apps adding
                    // a new turn type at least see something rather than
                    // silently swallowing it.
                    builder.OpenElement(63, "div");
                    // Shows the role string so an unhandled role stays visible.
                    builder.AddAttribute(64, "class", "tl-bubble tl-bubble-unknown");
                    builder.OpenElement(65, "small");
                    builder.AddContent(66, "Unknown turn role: ");
                    builder.AddContent(67, turn.Role);
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
            }
        };

        /// <summary>
        /// Only committed Turns are searched, never StreamingTurn. A committed tool turn wins over
        /// the assistant's ToolResultPreview, and with duplicates the first match in list order is
        /// used. Each call is a linear scan, so one render costs roughly turns × tool chips.
        /// </summary>
        private string? FindResultContent(string toolUseId)
        {
            // Prefer a real tool-turn committed to ViewModel.Turns first.
            var realTurn = ViewModel.Turns.FirstOrDefault(
                t => t.Role == "tool" && t.ToolUseId == toolUseId);
            if (realTurn is not null)
                return realTurn.Content;
            // Otherwise fall back to the assistant turn's own tool result preview.
            return ViewModel.Turns.FirstOrDefault(
                t => t.Role == "assistant" && t.ToolUseId == toolUseId)?.ToolResultPreview;
        }

        /// <summary>
        /// Null or empty ids never match, so such tool turns always render standalone.
        /// </summary>
        private bool HasMatchingAssistantToolUse(string? toolUseId)
        {
            if (string.IsNullOrEmpty(toolUseId))
                return false;
            return ViewModel.Turns.Any(
                t => t.Role == "assistant" && t.ToolUseId == toolUseId);
        }
    }
}
