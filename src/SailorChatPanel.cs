/*
 * Embeds one persisted chat in a Blazor host. It loads the chat's detail and its last 500
 * persisted events over REST, then opens a SignalR connection for live turn-loop events, and feeds
 * both into a ChatViewModel that the header, timeline and composer render from. A navigation
 * generation counter is captured by every load, refresh, hub callback and catch-up, and any of
 * them that finds it changed drops its result. A one-permit semaphore serializes live dispatch
 * with catch-up replay; during a load, refresh or reconnect, live events are buffered and then
 * dispatched after persisted events past the cursor are replayed. The cursor rejects sequences it
 * has already accepted, so an event seen in both streams applies once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Sailor.AI.EmbeddedChat.Contracts;
using Sailor.AI.EmbeddedChat.Contracts.Artifacts;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Events;
using Sailor.AI.EmbeddedChat.Contracts.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// The host-embeddable Sailor chat surface.
/// <para>
/// Wraps the turn-loop SignalR feed, the persisted-chat REST surface,
/// and the chat view model together so a consuming Razor host can embed a
/// Sailor conversation by writing
/// <c>&lt;SailorChatPanel Configuration="..." SessionProvider="..." /&gt;</c>.
/// </para>
/// <para>
/// The host owns auth: it implements <see cref="ISailorSessionProvider"/> to
/// mint a short-lived token and the configuration hands over the API base URI.
/// </para>
/// </summary>
public partial class SailorChatPanel : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Per-load mutex serializing both wire events and catch-up replay. Older
    /// queued sends/catch-ups observe <see cref="_navigationGeneration"/> and
    /// skip without touching a newer chat/component state.
    /// </summary>
    private readonly PersistedEventCursor _eventCursor = new();
    /// <summary>
    /// One permit, held around every live-event dispatch and every hydrate or catch-up pass and
    /// released in a finally; methods whose names end in Locked expect the caller to already hold
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _eventGate = new(1, 1);
    /// <summary>
    /// Guards the buffer fields below. It is separate from the semaphore because the hub handler
    /// checks for buffering before it waits on the gate, and the Reconnecting handler starts
    /// buffering without taking the gate.
    /// </summary>
    private readonly object _eventBufferLock = new();
    /// <summary>
    /// Held only for the chat and generation recorded in _eventBufferChatId and
    /// _eventBufferGeneration; starting buffering for a different pair clears it.
    /// </summary>
    private readonly List<TurnLoopEventEnvelope> _bufferedWireEvents = [];

    /// <summary>
    /// Supplies the API base, chat API path, hub path, request timeout and feature flags. The HTTP
    /// client and its base address are built from it only once, on the first load.
    /// </summary>
    [Parameter, EditorRequired] public SailorChatConfiguration Configuration { get; set; } = null!;
    /// <summary>
    /// Asked for a token only when no session is cached or the cached one has passed its
    /// RefreshAfter time.
    /// </summary>
    [Parameter, EditorRequired] public ISailorSessionProvider SessionProvider { get; set; } = null!;

    /// <summary>
    /// Optional factory for the underlying <see cref="HttpClient"/>. When
    /// supplied, the caller is responsible for the client's lifetime.
    /// When omitted the panel owns a transient HttpClient and
    /// disposes it on DisposeAsync.
    /// </summary>
    [Parameter] public Func<HttpClient>? HttpClientFactory { get; set; }

    /// <summary>
    /// Resolves a renderer for each native artifact descriptor; when it is null, returns no
    /// renderer or the renderer throws, the artifact shows as a fallback card.
    /// </summary>
    [Parameter] public INativeArtifactRendererRegistry? ArtifactRendererRegistry { get; set; }

    /// <summary>
    /// Optional host bridge for the composer's attachment grant and
    /// download grants shown on file blocks.
    /// </summary>
    [Parameter] public IEmbeddedFileTransfer? FileTransfer { get; set; }

    /// <summary>
    /// Optional host notification sink for recoverable UI feedback, such as
    /// attachment restrictions.
    /// </summary>
    [Parameter] public IUserNotificationSink? NotificationSink { get; set; }

    /// <summary>
    /// Chat id to load. When null the panel shows an empty pane.
    /// </summary>
    [Parameter] public Guid? InitialChatId { get; set; }

    /// <summary>
    /// Any value other than None adds the wider layout class, and OpenDiagnosticsPane skips the
    /// request when this is already Diagnostics.
    /// </summary>
    [Parameter] public RightPaneTab ActiveRightPaneTab { get; set; } = RightPaneTab.None;
    /// <summary>
    /// Whether this has a delegate decides whether the header shows its tab buttons; /diag and the
    /// commands that open Diagnostics do nothing to the pane without it.
    /// </summary>
    [Parameter] public EventCallback<RightPaneTab> OnSelectRightPaneTab { get; set; }

    /// <summary>
    /// Rendered only while the view model reports an active live preview.
    /// </summary>
    [Parameter] public RenderFragment<EmbeddedLivePreviewContext>? LivePreviewContent { get; set; }

    /// <summary>
    /// Raised only after the server accepts a rename, archive or restore.
    /// </summary>
    [Parameter] public EventCallback<EmbeddedChatMutation> OnChatMutated { get; set; }

    /// <summary>
    /// Raised with the code session_expired when a request fails with 401; other failures only set
    /// the view model's error.
    /// </summary>
    [Parameter] public EventCallback<EmbeddedChatFatalError> OnFatalError { get; set; }
    /// <summary>
    /// Raised after each throttled re-render, so the host can re-read IsBusy or DiagnosticEvents.
    /// </summary>
    [Parameter] public EventCallback OnStateChanged { get; set; }

    /// <summary>
    /// Shared by every payload deserialization, so property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Null while no chat is shown; each load swaps in a fresh instance, and async work compares
    /// its ChatId or its reference to tell whether the chat has changed.
    /// </summary>
    private ChatViewModel? _vm;
    /// <summary>
    /// One connection at most, tied to the chat in _hubChatId; DisposeHubAsync clears both.
    /// </summary>
    private HubConnection? _hub;
    /// <summary>
    /// Set only after StartAsync returns, so it names a chat the connection actually reached.
    /// </summary>
    private Guid? _hubChatId;
    /// <summary>
    /// Built once by EnsureClient and shared by all REST calls for every chat the panel shows.
    /// </summary>
    private HttpClient? _http;
    /// <summary>
    /// True only when the panel created the client itself; DisposeAsync disposes it only then.
    /// </summary>
    private bool _ownsHttpClient;
    /// <summary>
    /// Null until the first load; every REST handler returns early while it is null.
    /// </summary>
    private EmbeddedChatClient? _client;
    /// <summary>
    /// Cached session whose token is reused until RefreshAfter; GetTokenAsync replaces it only when
    /// nothing newer has been stored meanwhile.
    /// </summary>
    private SailorEmbeddedSession? _session;
    /// <summary>
    /// While true, the hub handler queues envelopes for the matching chat and generation instead of
    /// dispatching them.
    /// </summary>
    private bool _bufferWireEvents;
    private Guid? _eventBufferChatId;
    /// <summary>
    /// Paired with _eventBufferChatId so that a drain from an older load cannot release events
    /// buffered for a newer one.
    /// </summary>
    private int _eventBufferGeneration;
    /// <summary>
    /// Incremented on every load and whenever the chat id is cleared; async work captures it and
    /// compares after each await.
    /// </summary>
    private int _navigationGeneration;
    /// <summary>
    /// Assigned by the reference capture each time a Timeline instance is created; used only to
    /// scroll after a send.
    /// </summary>
    private Timeline? _timeline;
    /// <summary>
    /// True while a delayed render is pending, so further view-model changes during the delay add
    /// no second render.
    /// </summary>
    private bool _renderScheduled;
    /// <summary>
    /// Checked before and after the render delay so no render is attempted once the component is
    /// disposed.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// The Diagnostics pane's content from the embedded view model.
    /// </summary>
    public IReadOnlyList<DiagnosticEntry> DiagnosticEvents => (IReadOnlyList<DiagnosticEntry>?)_vm?.DiagnosticEvents ?? Array.Empty<DiagnosticEntry>();

    /// <summary>
    /// True while a turn is in flight (composer drives its disabled state off
    /// this). Hosts use it to gate their own surfaces (e.g. the language
    /// selector) so they can't thrash the in-flight turn.
    /// </summary>
    public bool IsBusy => _vm?.IsBusy ?? false;

    /// <summary>
    /// Builds the tree by hand with fixed sequence numbers, which the diff uses to match frames
    /// between renders, so each number must stay constant at its call site. A null InitialChatId
    /// shows the select prompt, a chat id without a view model shows Loading, and otherwise the
    /// header, timeline, composer and optional live preview render from the current view model.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The wider layout class applies only when a tab other than None is active and a chat is
        // loaded.
        builder.AddAttribute(1, "class", "sailor-embedded-chat tl-main " + (ActiveRightPaneTab != RightPaneTab.None && _vm is not null ? "tl-main-with-logs" : ""));
        // Decided by the parameter, not by _vm, so the prompt shows whenever the host passes no
        // chat id.
        if (InitialChatId is null)
        {
            builder.AddMarkupContent(2, "<div class=\"tl-empty-pane\"><h4>Select a chat to get started.</h4></div>");
        }
        else if (_vm is null)
        {
            // Shown only when the host passes a chat id but no view model exists yet.
            builder.AddMarkupContent(3, "<div class=\"tl-empty-pane\">Loading…</div>");
        }
        else
        {
            // Callbacks are created with this as the receiver, so each handler runs through the
            // component's event handling and re-renders the panel when it finishes.
            builder.OpenComponent<ChatHeader>(4);
            builder.AddComponentParameter(5, "Title", _vm.Title);
            builder.AddComponentParameter(6, "Status", _vm.Status);
            builder.AddComponentParameter(7, "ActiveRightPaneTab", ActiveRightPaneTab);
            // The header shows tab buttons only when the host listens for tab selection.
            builder.AddComponentParameter(8, "ShowRightPaneTabs", OnSelectRightPaneTab.HasDelegate);
            builder.AddComponentParameter(9, "Usage", _vm.Usage);
            builder.AddComponentParameter(10, "Model", _vm.Model);
            builder.AddComponentParameter(11, "ContextWindow", _vm.ContextWindow);
            builder.AddComponentParameter(12, "Pricing", _vm.Pricing);
            builder.AddComponentParameter(13, "Connection", _vm.Connection);
            builder.AddComponentParameter(14, "OnRename", EventCallback.Factory.Create<string>(this, HandleRename));
            builder.AddComponentParameter(15, "OnArchive", EventCallback.Factory.Create(this, HandleArchive));
            builder.AddComponentParameter(16, "OnRestore", EventCallback.Factory.Create(this, HandleRestore));
            builder.AddComponentParameter(17, "ShowReasoning", _vm.ShowReasoning);
            // The header shows the reasoning toggle only when the configuration enables it; its
            // state still comes from the view model.
            builder.AddComponentParameter(18, "ShowReasoningToggle", Configuration.EnableReasoningToggle);
            builder.AddComponentParameter(19, "OnToggleShowReasoning", EventCallback.Factory.Create<bool>(this, HandleToggleShowReasoning));
            // Wraps the host's callback with this panel as receiver, so a header tab click
            // re-renders the panel as well.
            builder.AddComponentParameter(20, "OnSelectRightPaneTab", EventCallback.Factory.Create<RightPaneTab>(this, OnSelectRightPaneTab));
            builder.CloseComponent();

            // Receives the whole view model, plus the host's file transfer and renderer registry
            // for the blocks it draws.
            builder.OpenComponent<Timeline>(21);
            builder.AddComponentParameter(22, "ViewModel", _vm);
            builder.AddComponentParameter(23, "FileTransfer", FileTransfer);
            builder.AddComponentParameter(24, "ArtifactRendererRegistry", ArtifactRendererRegistry);
            builder.AddComponentParameter(25, "OnFormSubmit", EventCallback.Factory.Create<FormRenderer.FormSubmission>(this, HandleFormSubmit));
            builder.AddComponentParameter(26, "OnFormCancel", EventCallback.Factory.Create<string>(this, HandleFormCancel));
            builder.AddComponentParameter(27, "OnMutationDecision", EventCallback.Factory.Create<MutationReviewDecision>(this, HandleMutationDecision));
            builder.AddComponentParameter(28, "OnChipClicked", EventCallback.Factory.Create<string>(this, HandleChipClicked));
            // Keying by chat id makes the renderer discard the old Timeline and create a new one
            // when the chat changes, instead of reusing the instance with its earlier internal
            // state.
            builder.SetKey(_vm.ChatId);
            // Runs for each new Timeline instance, so _timeline follows the keyed replacement.
            builder.AddComponentReferenceCapture(29, value => _timeline = (Timeline)value);
            builder.CloseComponent();

            // Receives whether a form is open, whether a mutation review is open and whether a
            // turn is busy, along with the attachment settings.
            builder.OpenComponent<Composer>(30);
            builder.AddComponentParameter(31, "FormOpen", _vm.OpenFormToolUseId is not null);
            builder.AddComponentParameter(32, "ReviewOpen", _vm.ReviewOpen);
            builder.AddComponentParameter(33, "IsBusy", _vm.IsBusy);
            builder.AddComponentParameter(34, "FileTransfer", FileTransfer);
            builder.AddComponentParameter(35, "NotificationSink", NotificationSink);
            builder.AddComponentParameter(36, "EnableAttachments", Configuration.EnableAttachments);
            builder.AddComponentParameter(37, "OnSend", EventCallback.Factory.Create<Composer.ComposerSubmission>(this, HandleSend));
            builder.AddComponentParameter(38, "OnStop", EventCallback.Factory.Create(this, HandleStop));
            builder.AddComponentParameter(39, "OnSlashCommand", EventCallback.Factory.Create<string>(this, HandleSlashCommand));
            builder.CloseComponent();

            // Read once, so the null check and the context built below use the same preview.
            var preview = _vm.ActiveLivePreview;
            if (preview is not null && LivePreviewContent is not null)
            {
                // The Dismiss callback reads _vm when it is invoked, not at render time, so it
                // acts on whichever view model is current then.
                builder.AddContent(40, LivePreviewContent(new EmbeddedLivePreviewContext(
                    preview,
                    FormOpen: _vm.OpenFormToolUseId is not null,
                    Dismiss: EventCallback.Factory.Create(this, () => _vm?.DismissLivePreview()))));
            }
        }
        builder.CloseElement();
    }


    /// <summary>
    /// IJSRuntime injected by Microsoft.AspNetCore.Components.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    // ------------------------------------------------------------------
    // Parameter handling — switching ChatId triggers a full reload.
    // ------------------------------------------------------------------

    protected override async Task OnParametersSetAsync()
    {
        // Clearing the chat id bumps the generation first, so in-flight loads, refreshes and hub
        // callbacks see the change and drop their results before the view model and hub go away.
        if (InitialChatId is null)
        {
            _navigationGeneration++;
            _vm = null;
            await DisposeHubAsync();
            return;
        }
        // A parameter update for the chat already shown, such as a tab change, reloads nothing.
        // Because LoadChatAsync sets _vm before its first await, an update that arrives mid-load
        // also stops here.
        if (_vm?.ChatId == InitialChatId) return;
        // Any load already in flight for another chat is superseded by the generation bump inside.
        await LoadChatAsync(InitialChatId.Value);
    }

    /// <summary>
    /// Public method hosts call (via @ref) to navigate the panel to a chat.
    /// </summary>
    public Task OpenChatAsync(Guid chatId, CancellationToken cancellationToken = default)
        => LoadChatAsync(chatId, cancellationToken);

    /// <summary>Refresh the active chat from the server (detail + events).</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Without a loaded chat and a built client there is nothing to refresh.
        if (_vm is null || _client is null) return;
        var chatId = _vm.ChatId;
        // Captured before the gate wait, so a navigation while waiting is noticed after each await
        // below.
        var generation = _navigationGeneration;
        // The gate is taken before buffering starts, so cancelling the wait leaves no buffering
        // active that nothing would drain.
        await _eventGate.WaitAsync(cancellationToken);
        // From here, live events for this chat queue in the buffer instead of dispatching over
        // state that is being re-hydrated.
        BeginEventBuffering(chatId, generation);
        try
        {
            try
            {
                // A null detail or a navigation during the fetch ends the refresh; the finally
                // below still drains the buffer and releases the gate.
                var detail = await _client.GetAsync(chatId, cancellationToken);
                if (detail is null
                    || generation != _navigationGeneration
                    || _vm?.ChatId != chatId)
                {
                    // Only a missing detail for the still-current chat marks the connection as
                    // reconnecting; a navigation leaves the new chat's status alone.
                    if (generation == _navigationGeneration && _vm?.ChatId == chatId)
                        _vm.SetConnection(ChatConnectionStatus.Reconnecting);
                    return;
                }
                // Fetches the newest 500 persisted events, the same window that LoadChatAsync
                // hydrates from.
                var events = await _client.GetEventsAsync(chatId, 500, cancellationToken);
                _vm.HydrateFromDetail(detail);
                // Resets the cursor from this snapshot, so the catch-up below fetches only events
                // persisted after it.
                HydratePersistedEvents(events);
                // Replays events persisted after the snapshot, while live events keep buffering.
                await CatchUpEventsLockedAsync(chatId, generation, cancellationToken);
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, is logged and shown as reconnecting;
                // nothing is rethrown to the caller.
                Logger.LogWarning(ex, "Failed to refresh chat {ChatId}", chatId);
                _vm?.SetConnection(ChatConnectionStatus.Reconnecting);
            }
        }
        finally
        {
            try
            {
                // The drain runs on every path so buffered events are dispatched. It does nothing
                // when a newer load has started buffering for another chat or generation.
                DrainEventBufferLocked(chatId, generation);
            }
            finally
            {
                // Released in an inner finally, so a throwing drain cannot keep the gate held.
                _eventGate.Release();
            }
        }
    }

    /// <summary>
    /// Does nothing when no chat is loaded; the title is set locally only, with no server call.
    /// </summary>
    public void SetTitle(string title) => _vm?.SetTitle(title);
    public void ClearDiagnostics() => _vm?.ClearDiagnostics();

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    /// <summary>
    /// Loads a chat into a fresh view model: its detail and last 500 events, then the live hub
    /// and a catch-up of whatever was persisted in between.
    /// </summary>
    private async Task LoadChatAsync(Guid chatId, CancellationToken cancellationToken = default)
    {
        // Bumping the generation makes every pending callback, catch-up and refresh for the
        // previous chat drop its result.
        var generation = ++_navigationGeneration;
        // Unsubscribing the previous view model stops its late changes from scheduling renders for
        // a chat no longer shown.
        if (_vm is not null) _vm.OnChanged -= HandleViewModelChanged;
        // Created before the first await: a parameter update during the load then finds this chat
        // and starts no second load, and the token bootstrap asks for this chat.
        var vm = new ChatViewModel(chatId, _session?.Bootstrap.InstanceId ?? Guid.Empty);
        // Subscribed before the view model is published, so the first change already schedules a
        // render.
        vm.OnChanged += HandleViewModelChanged;
        _vm = vm;
        // The previous chat's connection closes before any fetch, so none of its events arrive
        // after the new view model is in place.
        await DisposeHubAsync();
        // Builds the HTTP client and REST client on the first load only; later loads reuse them.
        EnsureClient();
        try
        {
            // Waits with the caller's token; a cancellation before acquiring throws into the outer
            // catch, and the gate is not held then.
            await _eventGate.WaitAsync(cancellationToken);
            // Buffering stays on until the catch-up below drains it, so a live event that arrives
            // before the catch-up cannot move the cursor past events not yet replayed.
            BeginEventBuffering(chatId, generation);
            // Records whether hydration finished, because only then does the catch-up below run
            // and drain the buffer.
            var hydrated = false;
            try
            {
                // The detail and the events are fetched in turn, and the generation is checked
                // only after both complete.
                var detail = await _client!.GetAsync(chatId, cancellationToken);
                var events = await _client.GetEventsAsync(chatId, 500, cancellationToken);
                // A superseded load returns from the whole method here, after the finally below,
                // so it starts no hub and no catch-up.
                if (generation != _navigationGeneration) return;
                // A missing chat shows an error in the new view model and connects no hub.
                if (detail is null)
                {
                    vm.SetError("Chat not found.");
                    return;
                }
                vm.HydrateFromDetail(detail);
                // Also resets the cursor, so the catch-up after the hub starts asks only for
                // events newer than this snapshot.
                HydratePersistedEvents(events);
                hydrated = true;
            }
            finally
            {
                // Without a hydrated chat no catch-up follows, so the buffer is drained here.
                if (!hydrated) DrainEventBufferLocked(chatId, generation);
                // Released before the hub starts, because the hub's own handlers wait on the same
                // gate.
                _eventGate.Release();
            }

            try
            {
                // Started while buffering is still on, so the first live events queue until the
                // catch-up has replayed everything persisted before them.
                await EnsureHubAsync(chatId, generation);
            }
            finally
            {
                // Runs even when the hub could not start, so the buffer is always drained.
                await CatchUpAndDrainEventsAsync(chatId, generation, cancellationToken);
            }
        }
        catch (Exception ex) when (generation == _navigationGeneration)
        {
            // The when filter lets only the current load report its failure; an exception from a
            // superseded load is not caught here and propagates to the caller.
            Logger.LogWarning(ex, "Failed to load chat {ChatId}", chatId);
            // Turns a 401 into the host's fatal session-expired error; other failures show the
            // message in the view model.
            await HandleRequestFailureAsync(ex, "Failed to load chat");
        }
    }

    /// <summary>Lazy-init the HTTP client + chat dispatcher.</summary>
    private void EnsureClient()
    {
        // Later changes to the factory or the configuration's base, path or timeout have no effect
        // once the client exists.
        if (_client is not null) return;
        if (HttpClientFactory is not null)
        {
            // A factory client is not disposed by DisposeAsync.
            _http = HttpClientFactory();
            _ownsHttpClient = false; // caller keeps ownership
        }
        else
        {
            // Falls back to 100 seconds, the HttpClient default, when the configuration gives no
            // timeout.
            _http = new HttpClient { Timeout = Configuration.RequestTimeout ?? TimeSpan.FromSeconds(100) };
            _ownsHttpClient = true;
        }
        // A base address already set on a factory client is kept, not replaced.
        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = NormalizedApiBase();
        }
        // The client calls GetTokenAsync for its tokens, so every REST request shares the panel's
        // cached session.
        _client = new EmbeddedChatClient(_http, Configuration.ChatApiPath, GetTokenAsync);
    }

    /// <summary>
    /// Adds a trailing slash, because relative URIs resolve against the last slash: with a base
    /// path of /api a relative chats resolves to /chats, while with /api/ it resolves to
    /// /api/chats.
    /// </summary>
    private Uri NormalizedApiBase()
    {
        var s = Configuration.ApiBaseUri.ToString();
        return new Uri(s.EndsWith('/') ? s : s + "/");
    }

    /// <summary>
    /// Resolve the session for a request, minting or refreshing exactly when
    /// <see cref="SessionProvider"/> requires it.
    /// </summary>
    private async ValueTask<string> GetTokenAsync(CancellationToken ct)
    {
        // The snapshot is compared with _session after the await to tell whether another caller
        // replaced it meanwhile.
        var session = _session;
        // A cached token is returned until its RefreshAfter time, with no provider call.
        if (session is not null && DateTimeOffset.UtcNow < session.RefreshAfter)
            return session.AccessToken;

        var generation = _navigationGeneration;
        // An initial bootstrap asks for the chat being loaded, while a refresh asks again for the
        // chat that the expiring session was bootstrapped for.
        var chatId = session is null ? _vm?.ChatId : session.Bootstrap.ChatId;
        try
        {
            // The provider call carries the caller's token, and callers such as the hub token
            // provider pass none.
            var refreshed = await SessionProvider.GetOrRefreshAsync(
                new EmbeddedSessionRequest(
                    session is null
                        ? EmbeddedSessionRefreshReason.InitialBootstrap
                        : EmbeddedSessionRefreshReason.ExpiredToken,
                    chatId),
                ct);
            // A refresh that finishes after navigation, or after another caller already replaced
            // the session, does not overwrite the newer session. The caller then gets whatever
            // token is current, or the fresh one when no session is stored yet.
            if (generation == _navigationGeneration && ReferenceEquals(_session, session))
            {
                // The session is stored only when the chat is unchanged and nobody stored a newer
                // one first.
                _session = refreshed;
                return refreshed.AccessToken;
            }
            // The current token wins; the fresh one is returned only when no session is stored.
            return _session?.AccessToken ?? refreshed.AccessToken;
        }
        catch when (session is not null)
        {
            // A transient refresh failure may still use the old token until its
            // hard expiry.
        }

        // Reached only after a failed refresh of an existing session, returning the stored token
        // or else the one that failed to refresh; a failed initial bootstrap rethrows instead.
        return (_session?.AccessToken ?? session?.AccessToken)!;
    }

    // ------------------------------------------------------------------
    // SignalR
    // ------------------------------------------------------------------

    private void HandleViewModelChanged()
    {
        // Every change posts to the dispatcher, so the flag below is only read and written there.
        _ = InvokeAsync(async () =>
        {
            // The first change starts a 40 ms wait and later ones during it return, so a stream of
            // deltas renders at most about 25 times a second.
            if (_disposed || _renderScheduled) return; // coalesce at ~25 fps
            _renderScheduled = true;
            await Task.Delay(40);
            // Cleared before the render, so a change that happens during the render or the host
            // callback schedules another one.
            _renderScheduled = false;
            if (_disposed) return;

            StateHasChanged();
            // The host hears about the change only after the panel has re-rendered.
            if (OnStateChanged.HasDelegate)
                await OnStateChanged.InvokeAsync();
        });
    }

    private async Task EnsureHubAsync(Guid chatId, int generation)
    {
        // A connected hub for the same chat is reused as it is.
        if (_hubChatId == chatId && _hub is not null && _hub.State == HubConnectionState.Connected) return;

        await DisposeHubAsync();

        // Built from the normalized base, the hub path without its leading slash, and the escaped
        // chat id: a base path /api/ with a HubPath of /hubs/chat gives
        // /api/hubs/chat?identifier=<chat id>. Automatic reconnect retries after 0, 2, 10, 30 and
        // 60 seconds, then gives up and the connection closes.
        var hubUrl = NormalizedApiBase().ToString() + Configuration.HubPath.TrimStart('/') + "?identifier=" + Uri.EscapeDataString(chatId.ToString());
        _hub = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The connection asks for a token on each connect and reconnect through the same
                // cached session as the REST client, with no cancellation.
                options.AccessTokenProvider = () => GetTokenAsync(CancellationToken.None).AsTask();
            })
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) })
            .Build();

        // The client treats the server as gone after 5 minutes without a message, and pings it
        // every 15 seconds.
        _hub.ServerTimeout = TimeSpan.FromMinutes(5);
        _hub.KeepAliveInterval = TimeSpan.FromSeconds(15);

        _hub.On<TurnLoopEventEnvelope>("ReceiveTurnLoopEvent", async envelope =>
        {
            // Events for a chat or generation that is no longer current are dropped at once.
            if (generation != _navigationGeneration || _vm is null || _vm.ChatId != chatId) return;

            lock (_eventBufferLock)
            {
                // While a load, refresh or reconnect for this same chat and generation is catching
                // up, the envelope is queued instead of dispatched.
                if (_bufferWireEvents && _eventBufferChatId == chatId && _eventBufferGeneration == generation)
                {
                    _bufferedWireEvents.Add(envelope);
                    return;
                }
            }

            // Not buffered, so the event waits its turn behind any dispatch or catch-up that holds
            // the gate.
            await _eventGate.WaitAsync();
            try
            {
                // The view model changes on the renderer's dispatcher, so a render never walks the
                // transcript while an event changes it.
                await InvokeAsync(() => DispatchWireEventLocked(envelope, chatId, generation));
            }
            finally
            {
                // Released after the dispatcher work completes, so events apply one at a time in
                // arrival order.
                _eventGate.Release();
            }
        });

        _hub.Reconnecting += _ =>
        {
            // Ignored unless this connection still belongs to the current chat and generation.
            if (generation == _navigationGeneration &&
                _vm is not null &&
                _vm.ChatId == chatId)
            {
                // Buffering starts as soon as the socket drops, so events after the reconnect wait
                // for the catch-up in the Reconnected handler.
                BeginEventBuffering(chatId, generation);
                _vm.SetConnection(ChatConnectionStatus.Reconnecting);
            }
            return Task.CompletedTask;
        };

        // The catch-up changes the view model, so it runs on the renderer's dispatcher.
        _hub.Reconnected += _ => InvokeAsync(async () =>
        {
            // A superseded connection replays nothing.
            if (generation != _navigationGeneration) return;
            try
            {
                // Inside the try, so a failure while waiting or replaying is logged and shown as
                // reconnecting.
                await _eventGate.WaitAsync();
                try
                {
                    // A sequence above zero means earlier events set the cursor; zero means no
                    // event had been accepted yet.
                    var hadCursor = _eventCursor.LastSequence > 0;
                    // Replays what was persisted while the socket was down, starting from the
                    // cursor.
                    var dispatched = await CatchUpEventsLockedAsync(chatId, generation, CancellationToken.None);
                    // With no cursor and nothing replayed, re-read the snapshot so
                    // state that changed while the socket was down still shows.
                    if (!dispatched && !hadCursor
                        && generation == _navigationGeneration
                        && _vm is not null && _vm.ChatId == chatId)
                    {
                        // Re-reads the same 500-event window as a normal load, which also resets
                        // the cursor.
                        var detail = await _client!.GetAsync(chatId, CancellationToken.None);
                        var events = await _client.GetEventsAsync(chatId, 500, CancellationToken.None);
                        if (detail is not null
                            && generation == _navigationGeneration
                            && _vm is not null && _vm.ChatId == chatId)
                        {
                            _vm.HydrateFromDetail(detail);
                            HydratePersistedEvents(events);
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Dispatches the events buffered since Reconnecting, in sequence order,
                        // before the gate is released.
                        DrainEventBufferLocked(chatId, generation);
                    }
                    finally
                    {
                        _eventGate.Release();
                    }
                }
                // Live is set only after the replay and drain succeed, so a failure leaves the
                // status at reconnecting.
                if (generation == _navigationGeneration && _vm is not null && _vm.ChatId == chatId) _vm.SetConnection(ChatConnectionStatus.Live);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to catch up chat {ChatId} after reconnect", chatId);
                if (generation == _navigationGeneration &&
                    _vm is not null &&
                    _vm.ChatId == chatId)
                {
                    // The status stays at reconnecting until a later reconnect, refresh or load
                    // changes it.
                    _vm.SetConnection(ChatConnectionStatus.Reconnecting);
                }
            }
        });

        _hub.Closed += _ =>
        {
            // When navigation disposes this connection, the generation has already been bumped, so
            // this guard keeps it from marking the new chat disconnected.
            if (generation == _navigationGeneration &&
                _vm is not null &&
                _vm.ChatId == chatId)
            {
                // Reached when automatic reconnect gives up, among other closures; the chat stays
                // disconnected until a refresh or a new load.
                _vm.SetConnection(ChatConnectionStatus.Disconnected);
            }
            return Task.CompletedTask;
        };

        // Shows connecting while the handshake runs; a failing StartAsync throws to the caller and
        // no status update follows.
        if (_vm is not null && _vm.ChatId == chatId) _vm.SetConnection(ChatConnectionStatus.Connecting);
        await _hub.StartAsync();
        // Set only after a successful start, so a failed start is not treated as a reusable
        // connection.
        _hubChatId = chatId;
        // Live is set only when the load that started this connection is still current.
        if (generation == _navigationGeneration && _vm is not null && _vm.ChatId == chatId) _vm.SetConnection(ChatConnectionStatus.Live);
    }

    private void HydratePersistedEvents(IReadOnlyList<ChatEventDto> events)
    {
        // Every hydrate below writes into the view model, so nothing happens without one.
        if (_vm is null) return;

        _vm.HydrateDiagnostics(events);
        _vm.HydrateInlineFiles(events);
        // Replays review opens and resolutions in sequence order.
        HydrateMutationReviews(events);
        // Renders artifacts through the same de-duplicated path that live events use.
        HydrateNativeArtifacts(events);
        _vm.HydrateActivityState(events);
        // Resets the cursor last, from the same snapshot, so later catch-ups and live events are
        // judged against what was hydrated.
        _eventCursor.Reset(events);
    }

    // ------------------------------------------------------------------
    // Catch-up backfill
    // ------------------------------------------------------------------

    /// <summary>
    /// Acquire, catch up, drain the buffered wire events, and release.
    /// </summary>
    private async Task CatchUpAndDrainEventsAsync(
        Guid chatId,
        int generation,
        CancellationToken ct)
    {
        // The wait ignores the caller's token, so the buffer is always drained after a load even
        // when the load was cancelled.
        await _eventGate.WaitAsync(CancellationToken.None);
        try
        {
            // The caller's token applies only to the page fetches here.
            await CatchUpEventsLockedAsync(chatId, generation, ct);
        }
        finally
        {
            try
            {
                // Runs even when the catch-up throws, so buffered events are never left behind for
                // this chat.
                DrainEventBufferLocked(chatId, generation);
            }
            finally
            {
                _eventGate.Release();
            }
        }
    }

    /// <summary>
    /// Page through persisted events after the cursor and dispatch every one
    /// it accepts. Returns whether any event was accepted.
    /// </summary>
    private async Task<bool> CatchUpEventsLockedAsync(
        Guid chatId,
        int generation,
        CancellationToken ct)
    {
        // Reports whether the cursor accepted any row, counting rows whose payload is empty or
        // malformed.
        var dispatchedAny = false;
        // Stops at once when navigation happens between pages.
        while (generation == _navigationGeneration && _vm is not null && _vm.ChatId == chatId)
        {
            // Remembered to detect a page that moved the cursor nowhere.
            var lastSequence = _eventCursor.LastSequence;
            // Pages of up to 500 events after the cursor's last sequence. For example, with the
            // cursor at 1200 a full page of 1201 to 1700 moves it to 1700 and another page
            // follows; a page of 120 ends the loop.
            var page = await _client!.GetEventsAsync(chatId, _eventCursor.LastSequence, 500, ct);
            if (page.Count == 0)
                return dispatchedAny;

            // Sorted so the cursor accepts rows in ascending sequence even if the page arrives
            // unordered.
            foreach (var row in page.OrderBy(e => e.Sequence))
            {
                if (generation != _navigationGeneration || _vm is null || _vm.ChatId != chatId)
                    return dispatchedAny;
                // Rows the cursor rejects, such as events already received live, are skipped
                // without dispatch.
                if (!_eventCursor.TryAccept(row.Sequence)) continue;
                dispatchedAny = true;
                // An empty payload still moves the cursor; it just has nothing to dispatch.
                if (string.IsNullOrWhiteSpace(row.PayloadJson)) continue;
                try
                {
                    // Cloned because the document is disposed at the end of this block while the
                    // handlers keep the element.
                    using var doc = JsonDocument.Parse(row.PayloadJson);
                    DispatchEvent(row.EventType, doc.RootElement.Clone());
                }
                catch (JsonException ex)
                {
                    // A malformed row has already been accepted by the cursor, so it is not
                    // fetched again.
                    Logger.LogDebug(ex, "Discarded malformed persisted event {EventId} for chat {ChatId}", row.Id, chatId);
                }
            }

            // A short page means the log is exhausted; a full page that moved the cursor nowhere
            // would return the same rows forever, so the loop stops.
            if (page.Count < 500 || _eventCursor.LastSequence == lastSequence)
                return dispatchedAny;
        }
        return dispatchedAny;
    }

    // ------------------------------------------------------------------
    // Event dispatch — wire events arrive as TurnLoopEventEnvelope wrappers.
    // ------------------------------------------------------------------

    /// <summary>
    /// Dispatch a hub-delivered event while holding the event gate. Queued
    /// events only touch the cursor/view through the current generation and
    /// active chat id.
    /// </summary>
    private void DispatchWireEventLocked(
        TurnLoopEventEnvelope envelope,
        Guid chatId,
        int generation)
    {
        // Checked again because the event may have waited on the gate, or in the buffer, across a
        // navigation.
        if (generation != _navigationGeneration || _vm is null || _vm.ChatId != chatId)
            return;
        // Sequences the cursor has already accepted, for example from a catch-up page, are dropped
        // here.
        if (!_eventCursor.TryAccept(envelope.Sequence))
            return;
        DispatchEvent(envelope.EventType, envelope.Payload);
    }

    /// <summary>
    /// Starts or keeps buffering for one chat and generation.
    /// </summary>
    private void BeginEventBuffering(Guid chatId, int generation)
    {
        lock (_eventBufferLock)
        {
            // Calling this again for the same pair, for example on Reconnecting during a refresh,
            // keeps events already queued; a different pair discards the old ones.
            if (!_bufferWireEvents
                || _eventBufferChatId != chatId
                || _eventBufferGeneration != generation)
            {
                _bufferedWireEvents.Clear();
            }

            _bufferWireEvents = true;
            _eventBufferChatId = chatId;
            _eventBufferGeneration = generation;
        }
    }

    /// <summary>
    /// Dispatches the queue only when it was filled for this chat and generation; otherwise a newer
    /// load owns the buffer and it is left alone.
    /// </summary>
    private void DrainEventBufferLocked(Guid chatId, int generation)
    {
        List<TurnLoopEventEnvelope> buffered;
        lock (_eventBufferLock)
        {
            if (!_bufferWireEvents
                || _eventBufferChatId != chatId
                || _eventBufferGeneration != generation)
            {
                return;
            }

            // Sequenced events come first in ascending order, and events without a sequence follow
            // in arrival order: sequences 7, none, 5 dispatch as 5, 7, then the unsequenced one.
            buffered = _bufferedWireEvents
                .OrderBy(e => e.Sequence == null ? 1 : 0)
                .ThenBy(e => e.Sequence ?? long.MaxValue)
                .ToList();
            _bufferedWireEvents.Clear();
            // Turned off under the lock, so a newly arriving event waits on the gate, which the
            // caller still holds, and queues behind this drain.
            _bufferWireEvents = false;
            _eventBufferChatId = null;
        }
        // Dispatched outside the lock, while still holding the gate, through the same cursor and
        // staleness checks as live events.
        foreach (var envelope in buffered) DispatchWireEventLocked(envelope, chatId, generation);
    }

    private void DispatchEvent(string eventType, JsonElement payload)
    {
        // Without a view model there is nothing to record or update.
        if (_vm is null) return;

        // Record the raw payload for the Diagnostics pane before the typed
        // dispatch.
        _vm.AppendDiagnostic(eventType, payload);

        // A failing handler loses only this event's effect; the chat stays live.
        try
        {
            // Event types with no case are recorded in diagnostics above and otherwise ignored.
            DispatchEventCore(eventType, payload);
        }
        catch (Exception ex)
        {
            // The exception is logged and also recorded as an error diagnostic, so it shows in the
            // Diagnostics pane.
            Logger.LogWarning(ex, "Discarded turn event {EventType} for chat {ChatId} — its handler threw. The chat stays live; this event's effect is lost.", eventType, _vm.ChatId);
            _vm.AppendClientDiagnostic(eventType + " (dropped)", DiagnosticSeverity.Error, ex.Message);
        }
    }

    /// <summary>
    /// Maps each wire event type name to its payload type and view-model handler; an unknown type
    /// falls through the switch with no effect.
    /// </summary>
    private void DispatchEventCore(string eventType, JsonElement payload)
    {
        if (_vm is null) return;
        switch (eventType)
        {
            case "IterationStartedEvent":
                _vm.HandleIterationStarted(JsonSerializer.Deserialize<IterationStartedPayload>(payload, _jsonOpts));
                break;
            case "TextDeltaEvent":
                _vm.HandleTextDelta(JsonSerializer.Deserialize<TextDeltaPayload>(payload, _jsonOpts));
                break;
            case "ReasoningDeltaEvent":
                _vm.HandleReasoningDelta(JsonSerializer.Deserialize<ReasoningDeltaPayload>(payload, _jsonOpts));
                break;
            case "ToolUseStartedEvent":
                _vm.HandleToolUseStarted(JsonSerializer.Deserialize<ToolUseStartedPayload>(payload, _jsonOpts));
                break;
            case "ToolUseCompletedEvent":
                _vm.HandleToolUseCompleted(JsonSerializer.Deserialize<ToolUseCompletedPayload>(payload, _jsonOpts));
                break;
            case "IterationCompletedEvent":
                _vm.HandleIterationCompleted(JsonSerializer.Deserialize<IterationCompletedPayload>(payload, _jsonOpts));
                break;
            case "TurnCompletedEvent":
                _vm.HandleTurnCompleted(JsonSerializer.Deserialize<TurnCompletedPayload>(payload, _jsonOpts));
                break;
            case "TurnFailedEvent":
                _vm.HandleTurnFailed(JsonSerializer.Deserialize<TurnFailedPayload>(payload, _jsonOpts));
                break;
            case "TurnCancelledEvent":
                _vm.HandleTurnCancelled(JsonSerializer.Deserialize<TurnCancelledPayload>(payload, _jsonOpts));
                break;
            case "MaxIterationsExceededEvent":
                _vm.HandleMaxIterationsExceeded(JsonSerializer.Deserialize<MaxIterationsExceededPayload>(payload, _jsonOpts));
                break;
            case "MutationReviewOpenedEvent":
                _vm.HandleMutationReviewOpened(JsonSerializer.Deserialize<MutationReviewOpenedPayload>(payload, _jsonOpts));
                break;
            case "MutationReviewResolvedEvent":
                _vm.HandleMutationReviewResolved(JsonSerializer.Deserialize<MutationReviewResolvedPayload>(payload, _jsonOpts));
                break;
            case "FormOpenedEvent":
                _vm.HandleFormOpened(JsonSerializer.Deserialize<FormOpenedPayload>(payload, _jsonOpts));
                break;
            case "FormSubmittedEvent":
                _vm.HandleFormSubmitted(JsonSerializer.Deserialize<FormSubmittedPayload>(payload, _jsonOpts));
                break;
            case "FormCancelledEvent":
                _vm.HandleFormCancelled(JsonSerializer.Deserialize<FormCancelledPayload>(payload, _jsonOpts));
                break;
            case "ToolProgressEvent":
                _vm.HandleToolProgress(JsonSerializer.Deserialize<ToolProgressPayload>(payload, _jsonOpts));
                break;
            case "ToolUseLivePreviewEvent":
                _vm.HandleToolUseLivePreview(JsonSerializer.Deserialize<ToolUseLivePreviewPayload>(payload, _jsonOpts));
                break;
            case "ToolUseImageEvent":
                _vm.HandleToolUseImage(JsonSerializer.Deserialize<ToolUseImagePayload>(payload, _jsonOpts));
                break;
            case "ToolUseFileEvent":
                _vm.HandleToolUseFile(JsonSerializer.Deserialize<ToolUseFilePayload>(payload, _jsonOpts));
                break;
            // Native artifacts go through the panel, because rendering them needs the host's
            // renderer registry.
            case "NativeArtifactAvailableEvent":
                HandleNativeArtifactPayload(payload);
                break;
            case "AssistantContentEvent":
                _vm.HandleAssistantContent(JsonSerializer.Deserialize<AssistantContentPayload>(payload, _jsonOpts));
                break;
        }
    }

    private void HandleNativeArtifactPayload(JsonElement payload)
    {
        if (_vm is null) return;
        NativeArtifactAvailableEvent? envelope;
        try
        {
            // Only malformed JSON is caught here; any other failure reaches DispatchEvent's
            // handler when called from dispatch.
            envelope = JsonSerializer.Deserialize<NativeArtifactAvailableEvent>(payload, _jsonOpts);
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "Discarded a malformed native-artifact payload.");
            return;
        }
        var descriptor = envelope?.Descriptor;
        // An announcement without a descriptor adds nothing.
        if (descriptor is null) return;

        // A descriptor can be re-announced on a reconnect or re-read; render
        // each descriptor exactly once.
        var key = $"{envelope!.ToolUseId}|{descriptor.DescriptorId}";
        // The key combines the tool use id with the descriptor id, so the same descriptor under
        // another tool use still renders.
        if (_vm.HasExtensionBlock(key)) return;
        // Marked before rendering, so a renderer that throws does not cause a second attempt; the
        // fallback card below is appended instead.
        _vm.MarkExtensionBlock(key);

        // A missing registry and an unresolved descriptor are handled alike, by the fallback card.
        var renderer = ArtifactRendererRegistry?.Resolve(descriptor);
        if (renderer is not null)
        {
            // Built from the descriptor, with a fixed locale and print fidelity off.
            var context = new NativeArtifactRenderContext(descriptor, "en-US", PrintFidelity: false);
            try
            {
                // On success the block is attached to the announcing tool use and the fallback is
                // skipped.
                _vm.AppendExtensionBlock(renderer.Render(context), toolUseId: envelope!.ToolUseId);
                return;
            }
            catch (Exception ex)
            {
                // A broken applet renderer must never take the whole message
                // with it — fall through to the generic fallback card.
                Logger.LogWarning(ex, "Native artifact renderer failed for kind {Kind}", descriptor.Kind);
            }
        }

        // A native artifact without a working client renderer still displays
        // through the generic fallback card.
        _vm.AppendExtensionBlock(new RenderFragment(builder =>
        {
            // The fallback card shows only the descriptor's title and kind.
            builder.OpenComponent<NativeArtifactFallback>(0);
            builder.AddComponentParameter(1, nameof(NativeArtifactFallback.Title), descriptor.Title);
            builder.AddComponentParameter(2, nameof(NativeArtifactFallback.Kind), descriptor.Kind);
            builder.CloseComponent();
        }), toolUseId: envelope!.ToolUseId);
    }

    private void HydrateNativeArtifacts(IReadOnlyList<ChatEventDto> events)
    {
        // Walks the snapshot in list order; the de-duplication key stops these artifacts from
        // being appended again when a catch-up replays the same events.
        foreach (var row in events)
        {
            // Only artifact rows with a payload are considered.
            if (row.EventType != "NativeArtifactAvailableEvent" || string.IsNullOrWhiteSpace(row.PayloadJson)) continue;
            try
            {
                // Only a parse failure is caught here, since the handler already catches
                // deserialization errors itself.
                using var doc = JsonDocument.Parse(row.PayloadJson);
                HandleNativeArtifactPayload(doc.RootElement.Clone());
            }
            catch (JsonException)
            {
                // Malformed native-artifact payload is skipped; the rest of the
                // transcript still hydrates.
            }
        }
    }

    /// <summary>
    /// Walk the persisted event log in sequence order and replay every
    /// <c>MutationReviewOpened/Resolved</c> payload into the view model.
    /// Malformed payloads are skipped so the rest of the hydrate doesn't fail.
    /// </summary>
    private void HydrateMutationReviews(IReadOnlyList<ChatEventDto> events)
    {
        // Without a view model no review state can be restored.
        if (_vm is null) return;
        // Sorted so each review's opening is applied before its resolution.
        foreach (var row in events.OrderBy(e => e.Sequence))
        {
            // Rows without a payload have nothing to replay.
            if (string.IsNullOrWhiteSpace(row.PayloadJson)) continue;
            try
            {
                if (row.EventType == "MutationReviewOpenedEvent")
                {
                    var payload = JsonSerializer.Deserialize<MutationReviewOpenedPayload>(row.PayloadJson, _jsonOpts);
                    // A payload that deserializes to null is skipped.
                    if (payload is not null) _vm.HandleMutationReviewOpened(payload);
                }
                else if (row.EventType == "MutationReviewResolvedEvent")
                {
                    var payload = JsonSerializer.Deserialize<MutationReviewResolvedPayload>(row.PayloadJson, _jsonOpts);
                    if (payload is not null) _vm.HandleMutationReviewResolved(payload);
                }
            }
            catch (JsonException)
            {
                // Malformed mutation-review event fails open — review state
                // stays untouched; the rest of the transcript still hydrates.
            }
        }
    }

    // ------------------------------------------------------------------
    // Composer callbacks — REST + optimistic UI
    // ------------------------------------------------------------------

    private async Task HandleStop()
    {
        // Without a loaded chat and a client there is nothing to cancel.
        if (_vm is null || _client is null) return;
        try
        {
            // Only asks the server to cancel; the turn's end reaches the view model through
            // events.
            await _client.CancelTurnAsync(_vm.ChatId);
        }
        catch (Exception ex)
        {
            // A 401 becomes the host's fatal error; anything else shows as the chat error.
            await HandleRequestFailureAsync(ex, "Stop request failed");
        }
    }

    /// <summary>
    /// Each case works locally on the view model or the host's tab selection; the only command that
    /// makes a request is /stop, through HandleStop.
    /// </summary>
    private async Task HandleSlashCommand(string cmd)
    {
        // Slash commands are handled entirely client-side (no server round-trip).
        switch (cmd)
        {
            case "/clear":
                // Clears the Diagnostics pane's entries, not the transcript.
                _vm?.ClearDiagnostics();
                break;
            case "/diag":
                // Does nothing when the host does not handle tab selection.
                if (OnSelectRightPaneTab.HasDelegate)
                    await OnSelectRightPaneTab.InvokeAsync(RightPaneTab.Diagnostics);
                break;
            case "/stop":
                await HandleStop();
                break;
            case "/cost":
                if (_vm is not null)
                {
                    // Computed even without pricing, but shown only when pricing exists; for
                    // example 0.01234 prints as $0.0123 and, under an English culture, 12345 input
                    // tokens print as 12,345.
                    var usd = _vm.Usage.EstimateCostUsd(_vm.Pricing);
                    var pricingNotice = _vm.Pricing is null
                        ? "No pricing configured for this model — set appsettings.json#ModelPricing[<model>] to enable cost estimates."
                        : $"Estimated cost so far: ${usd:0.0000} ({_vm.Usage.Iterations} iteration(s), {_vm.Usage.CumulativeInputTokens:N0} in / {_vm.Usage.CumulativeOutputTokens:N0} out / {_vm.Usage.CumulativeCachedTokens:N0} cached).";
                    // The result is written as an info diagnostic, then the pane is opened to show
                    // it.
                    _vm.AppendClientDiagnostic("/cost", DiagnosticSeverity.Info, pricingNotice);
                    await OpenDiagnosticsPane();
                }
                break;
            case "/help":
                _vm?.AppendClientDiagnostic(
                    "/help",
                    DiagnosticSeverity.Info,
                    "Available: /help, /clear, /diag, /stop, /cost. (More to come; /compact will land with EPIC #102.)");
                await OpenDiagnosticsPane();
                break;
            default:
                // Unknown commands become a warning diagnostic, not a message to the server.
                _vm?.AppendClientDiagnostic(
                    "unknown command: " + cmd,
                    DiagnosticSeverity.Warning,
                    "Type /help to see available commands.");
                await OpenDiagnosticsPane();
                break;
        }
    }

    /// <summary>
    /// Asks the host only when it listens and the pane is not already showing Diagnostics.
    /// </summary>
    private async Task OpenDiagnosticsPane()
    {
        if (OnSelectRightPaneTab.HasDelegate && ActiveRightPaneTab != RightPaneTab.Diagnostics)
            await OnSelectRightPaneTab.InvokeAsync(RightPaneTab.Diagnostics);
    }


    private async Task HandleSend(Composer.ComposerSubmission submission)
    {
        // Sending needs a loaded chat and a built client.
        if (_vm is null || _client is null) return;
        var content = submission.Content;
        var attachments = submission.Attachments;
        // An attachment-only message gets a placeholder label, so the optimistic turn never
        // appears empty.
        var labelPreview = string.IsNullOrWhiteSpace(content) && attachments.Count != 0
            ? "(attached file)"
            : content;

        // The user's turn appears before the request, and the returned handle is kept for a
        // rollback.
        var optimistic = _vm.AppendOptimisticUserTurn(labelPreview);
        // Scrolls before the request, so the new turn is in view while the send is pending.
        await ScrollTimelineToBottom();

        try
        {
            // Sends the raw content and attachments; the label above affects only the optimistic
            // turn.
            await _client.SendMessageAsync(_vm.ChatId, content, attachments);
        }
        catch (Exception ex)
        {
            // A failed send removes the optimistic turn before the error shows.
            _vm.RollbackOptimisticUserTurn(optimistic);
            await HandleRequestFailureAsync(ex, "Failed to send message");
        }
    }

    /// <summary>
    /// A chip sends its text as a message with no attachments, through the same optimistic path.
    /// </summary>
    private Task HandleChipClicked(string content)
        => HandleSend(new Composer.ComposerSubmission(content, Array.Empty<MessageAttachmentDto>()));

    private async Task ScrollTimelineToBottom()
    {
        // The Timeline owns its scroll container.
        try
        {
            // Does nothing until the timeline's reference has been captured.
            if (_timeline is not null)
                await _timeline.ScrollToBottomAsync();
        }
        catch { /* ignore — IJSRuntime may not be ready in SSR */ }
    }

    private async Task HandleRename(string title)
    {
        // Renaming needs a loaded chat and a built client.
        if (_vm is null || _client is null) return;
        try
        {
            await _client.RenameAsync(_vm.ChatId, title);
            // The title changes locally only after the server accepts it.
            _vm.SetTitle(title);
            if (OnChatMutated.HasDelegate)
                await OnChatMutated.InvokeAsync(new EmbeddedChatMutation(_vm.ChatId, EmbeddedChatMutationKind.Renamed, title));
        }
        catch (Exception ex)
        {
            await HandleRequestFailureAsync(ex, "Rename failed");
        }
    }

    private async Task HandleToggleShowReasoning(bool value)
    {
        // Needs a loaded chat and a built client.
        if (_vm is null || _client is null) return;
        // Optimistic flip: the viewmodel flips locally so the UI updates
        // immediately, then we PATCH. A failed PATCH rolls the flip back.
        _vm.SetShowReasoning(value);
        try
        {
            await _client.SetShowReasoningAsync(_vm.ChatId, value);
        }
        catch (Exception ex)
        {
            // Restores the opposite of the requested value.
            _vm.SetShowReasoning(!value);
            await HandleRequestFailureAsync(ex, "Couldn't change thinking mode");
        }
    }

    private async Task HandleArchive()
    {
        // Needs a loaded chat and a built client.
        if (_vm is null || _client is null) return;
        try
        {
            await _client.ArchiveAsync(_vm.ChatId);
            // The status changes locally only after the server accepts the archive.
            _vm.SetStatus(ChatStatus.Archived);
            if (OnChatMutated.HasDelegate)
                await OnChatMutated.InvokeAsync(new EmbeddedChatMutation(_vm.ChatId, EmbeddedChatMutationKind.Archived));
        }
        catch (Exception ex)
        {
            await HandleRequestFailureAsync(ex, "Archive failed");
        }
    }

    private async Task HandleRestore()
    {
        // Needs a loaded chat and a built client.
        if (_vm is null || _client is null) return;
        try
        {
            await _client.RestoreAsync(_vm.ChatId);
            // The status changes locally only after the server accepts the restore.
            _vm.SetStatus(ChatStatus.Active);
            if (OnChatMutated.HasDelegate)
                await OnChatMutated.InvokeAsync(new EmbeddedChatMutation(_vm.ChatId, EmbeddedChatMutationKind.Restored));
        }
        catch (Exception ex)
        {
            await HandleRequestFailureAsync(ex, "Restore failed");
        }
    }

    private async Task HandleFormSubmit(FormRenderer.FormSubmission submission)
    {
        // Needs a loaded chat and a built client.
        if (_vm is null || _client is null) return;
        try
        {
            // Sends the form's values keyed by the tool use that opened it.
            await _client.SubmitFormAsync(_vm.ChatId, submission.ToolUseId, submission.Values);
            // The server's FormSubmittedEvent flips the tile; locally we let
            // the wire event drive UI updates.
        }
        catch (Exception ex)
        {
            await HandleRequestFailureAsync(ex, "Form submission failed");
        }
    }

    private async Task HandleFormCancel(string toolUseId)
    {
        // Needs a loaded chat and a built client; as with submit, the view model changes only
        // through the server's events.
        if (_vm is null || _client is null) return;
        try { await _client.CancelFormAsync(_vm.ChatId, toolUseId); }
        catch (Exception ex) { await HandleRequestFailureAsync(ex, "Form cancel failed"); }
    }

    private async Task HandleRequestFailureAsync(Exception exception, string message)
    {
        // Only a 401 counts as fatal; timeouts, other status codes and cancellations become a chat
        // error message.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
        {
            _vm?.SetError("Your session has expired.");
            // Invoked even when the host did not bind the callback.
            await OnFatalError.InvokeAsync(new EmbeddedChatFatalError("session_expired", exception.Message));
            return;
        }
        // For example, the message Rename failed joins the exception's message after a colon.
        _vm?.SetError($"{message}: {exception.Message}");
    }

    private async Task HandleMutationDecision(MutationReviewDecision decision)
    {
        if (_vm is null || _client is null) return;
        // Decisions other than approve and reject are ignored without a request.
        if (decision.Decision is not ("approve" or "reject")) return;
        var decisionVm = _vm;
        // The view model and generation are captured before the await, to tell whether the chat
        // changed while the decision was in flight.
        var generation = _navigationGeneration;
        try
        {
            var resolution = await _client.DecideMutationAsync(
                decisionVm.ChatId, decision.OperationId, decision.Decision);
            // A resolution for a chat the operator has since navigated away
            // from must not touch the current view model: the captured VM plus
            // the generation gate keep it on the chat it was made for.
            if (resolution is not null
                && generation == _navigationGeneration
                && ReferenceEquals(_vm, decisionVm))
            {
                // The server's resolution is applied at once, in the same form a
                // MutationReviewResolved event carries.
                _vm.HandleMutationReviewResolved(new MutationReviewResolvedPayload(
                    resolution.ToolUseId,
                    resolution.OperationId,
                    resolution.Review,
                    resolution.Status,
                    resolution.Outcome));
            }
        }
        catch (Exception ex)
        {
            // Errors for a chat the user has left are dropped silently.
            if (generation == _navigationGeneration && ReferenceEquals(_vm, decisionVm))
                await HandleRequestFailureAsync(ex, "Mutation decision failed");
        }
    }

    private async Task DisposeHubAsync()
    {
        // Safe to call repeatedly; it does nothing when no hub exists.
        if (_hub is not null)
        {
            // Disposal failures are logged, and the fields are cleared regardless.
            try { await _hub.DisposeAsync(); }
            catch (Exception ex) { Logger.LogWarning(ex, "Failed to dispose SignalR hub for chat {ChatId}", _hubChatId); }
            _hub = null;
            // Cleared so that EnsureHubAsync never reuses a disposed connection.
            _hubChatId = null;
        }
    }

    // ------------------------------------------------------------------

    [Inject] private ILogger<SailorChatPanel> Logger { get; set; } = default!;
    public async ValueTask DisposeAsync()
    {
        // Set first, so renders queued by HandleViewModelChanged return instead of running after
        // disposal.
        _disposed = true;
        // Stops the view model from scheduling further renders.
        if (_vm is not null) _vm.OnChanged -= HandleViewModelChanged;
        await DisposeHubAsync();
        // A client from the host's factory stays open for the host to dispose.
        if (_ownsHttpClient) _http?.Dispose();
        // Drops the cached session, so its token is not kept past disposal.
        _session = null;
    }
}
