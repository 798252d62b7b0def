using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Sailor.AI.EmbeddedChat.Localization;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Chat input for one conversation. It holds the draft text and any uploaded attachments, routes
/// single-word slash commands to the host, and swaps the send button for a stop button while the
/// host reports a running turn.
/// </summary>
public class Composer : ComponentBase, IAsyncDisposable
{
    private string _text = string.Empty;
    /// <summary>
    /// Each instance needs its own id because the enter-to-send script is wired to this textarea by
    /// id. Two composers on one page would otherwise share an element.
    /// </summary>
    private readonly string _textareaId = $"tl-composer-{Guid.NewGuid():N}";

    /// <summary>The pending attachments for the next send.</summary>
    private readonly List<MessageAttachmentDto> _attachments = [];
    /// <summary>
    /// The attach label's "for" attribute points at this id, and that link is the only way the
    /// hidden file input gets opened.
    /// </summary>
    private readonly string _fileInputId = $"tl-attach-{Guid.NewGuid():N}";

    /// <summary>
    /// The composer's .NET object reference, handed to the keydown-guard JS module
    /// so it can request a send through <see cref="SendFromKeyboardAsync"/>.
    /// </summary>
    private DotNetObjectReference<Composer>? _selfRef;
    private bool _sending;
    private bool _cancelling;
    private bool _uploading;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter, EditorRequired]
    public EventCallback<ComposerSubmission> OnSend { get; set; }

    /// <summary>Fires the host's cancel path when the Composer's stop button is pressed.</summary>
    [Parameter]
    public EventCallback OnStop { get; set; }

    [Parameter]
    public string Placeholder { get; set; } = "Type a message…";

    /// <summary>Whether the Composer should offer file/image attachments. Defaults on.</summary>
    [Parameter]
    public bool EnableAttachments { get; set; } = true;

    /// <summary>
    /// Only shows a hint. It does not join the disabled state, which matches the hint's promise
    /// that typing a new message still works while a form is open.
    /// </summary>
    [Parameter]
    public bool FormOpen { get; set; }

    /// <summary>True while a human mutation-review decision is pending (the rail is showing a review gate).</summary>
    [Parameter]
    public bool ReviewOpen { get; set; }

    [Parameter]
    public bool IsBusy { get; set; }

    /// <summary>Host callback for Composer slash-commands.</summary>
    [Parameter]
    public EventCallback<string> OnSlashCommand { get; set; }

    /// <summary>Uploads files needed to turn the pending attachments into file references.</summary>
    [Parameter]
    public IEmbeddedFileTransfer? FileTransfer { get; set; }

    /// <summary>Host notification service, used to surface per-file attachment upload failures.</summary>
    [Parameter]
    public IUserNotificationSink? NotificationSink { get; set; }

    /// <summary>
    /// The attach button needs both the flag and an upload surface. OnFilePicked also returns when
    /// FileTransfer is null.
    /// </summary>
    private bool AttachmentsEnabled => EnableAttachments && FileTransfer is not null;

    /// <summary>
    /// Whether the input should currently be blocked from editing/sending (an upload or an
    /// in-flight submit is in progress, or the host has disabled it).
    /// </summary>
    private bool InputDisabled => _sending || IsBusy || _uploading || ReviewOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-composer");

        // A pending review takes precedence over an open form, so at most one hint is shown.
        if (ReviewOpen)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tl-composer-hint");
            builder.AddContent(4, MutationReviewText.Get("ReviewPending"));
            builder.CloseElement();
        }
        else if (FormOpen)
        {
            builder.AddMarkupContent(5, "<div class=\"tl-composer-hint\">A form is open. Submit or cancel it above, or type a new message to dismiss the form and continue.</div>");
        }

        // The strip also renders during an upload with no finished attachments yet, so the
        // "uploading…" chip has somewhere to appear.
        if (_attachments.Count > 0 || _uploading)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "tl-composer-attachments");
            foreach (var att in _attachments)
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "tl-composer-chip");
                builder.AddAttribute(10, "title", att.OriginalName);

                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "tl-composer-chip-label");
                builder.AddMarkupContent(13, "<i class=\"bi bi-paperclip me-1\"></i>");
                builder.AddContent(14, att.OriginalName);
                builder.CloseElement();

                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "type", "button");
                builder.AddAttribute(18, "class", "tl-composer-chip-close");
                builder.AddAttribute(19, "title", "Remove attachment");
                builder.AddAttribute(20, "disabled", InputDisabled);
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAttachment(att)));
                builder.AddMarkupContent(22, "×");
                builder.CloseElement();

                builder.CloseElement();
            }

            if (_uploading)
            {
                builder.AddMarkupContent(23, "<span class=\"tl-composer-chip tl-composer-chip-pending\"><i class=\"bi bi-arrow-clockwise spin me-1\"></i>uploading…</span>");
            }

            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "tl-composer-input-row");

        if (AttachmentsEnabled)
        {
            builder.OpenComponent<InputFile>(26);
            builder.AddComponentParameter(27, "id", _fileInputId);
            builder.AddComponentParameter(28, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilePicked));
            builder.AddComponentParameter(29, "multiple", true);
            builder.AddComponentParameter(30, "style", "display: none;");
            // The label below opens the picker through "for"; a disabled input keeps it shut while
            // a send or upload runs, when picked files would be dropped.
            builder.AddComponentParameter(31, "disabled", InputDisabled);
            builder.CloseComponent();

            builder.OpenElement(32, "label");
            builder.AddAttribute(33, "class", "btn btn-outline-secondary tl-composer-attach");
            builder.AddAttribute(34, "for", _fileInputId);
            builder.AddAttribute(35, "title", "Attach files");
            builder.AddAttribute(36, "disabled", InputDisabled);
            builder.AddMarkupContent(37, "<i class=\"bi bi-paperclip\"></i>");
            builder.CloseElement();
        }

        builder.OpenElement(38, "textarea");
        builder.AddAttribute(39, "id", _textareaId);
        builder.AddAttribute(40, "class", "tl-composer-textarea");
        builder.AddAttribute(41, "rows", "2");
        builder.AddAttribute(42, "placeholder", Placeholder);
        builder.AddAttribute(43, "disabled", InputDisabled);
        // Bound through oninput rather than onchange, so _text follows every keystroke. A keyboard
        // send from JS therefore sees the current draft without waiting for a blur.
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_text));
        builder.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // While busy, stop replaces send. Stop is gated only by _cancelling, not by
        // InputDisabled, so it stays usable during the very turn that disables everything else.
        if (IsBusy)
        {
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "btn btn-danger tl-composer-send");
            builder.AddAttribute(49, "disabled", _cancelling);
            builder.AddAttribute(50, "title", "Stop the running turn");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopInternal));
            builder.AddContent(52, _cancelling ? "…" : "■ Stop");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "btn btn-primary tl-composer-send");
            // Mirrors the guard at the top of SendInternal, so a click and a keyboard send are
            // refused under the same conditions.
            builder.AddAttribute(56, "disabled", InputDisabled || !CanSend());
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendInternal));
            builder.AddContent(58, _sending ? "…" : "Send");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(60, """
            <style>
                .tl-composer-attachments {
                    display: flex;
                    flex-wrap: wrap;
                    gap: 6px;
                    padding: 6px 12px 0 12px;
                }

                .tl-composer-chip {
                    display: inline-flex;
                    align-items: center;
                    background: #e9ecef;
                    color: #212529;
                    border-radius: 999px;
                    padding: 3px 4px 3px 10px;
                    font-size: 0.85rem;
                    line-height: 1.2;
                    max-width: 320px;
                }

                .tl-composer-chip-label {
                    overflow: hidden;
                    text-overflow: ellipsis;
                    white-space: nowrap;
                    min-width: 0;
                }

                .tl-composer-chip-pending {
                    background: #f8f9fa;
                    color: #6c757d;
                    font-style: italic;
                }

                .tl-composer-chip-close {
                    flex-shrink: 0;
                    background: transparent;
                    border: 0;
                    color: #6c757d;
                    cursor: pointer;
                    font-size: 1rem;
                    line-height: 1;
                    padding: 0 6px;
                    margin-inline-start: 4px;
                    border-radius: 50%;
                }

                .tl-composer-chip-close:hover:not(:disabled) {
                    background: rgba(0, 0, 0, 0.08);
                    color: #dc3545;
                }

                .tl-composer-attach {
                    flex-shrink: 0;
                    display: flex;
                    align-items: center;
                    justify-content: center;
                    cursor: pointer;
                }

                .spin {
                    animation: tl-composer-spin 0.8s linear infinite;
                }

                @keyframes tl-composer-spin {
                    to { transform: rotate(360deg); }
                }
            </style>
            """);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Wiring waits for the first render because the textarea must exist in the DOM. The object
        // reference is created once here and released in DisposeAsync.
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            try
            {
                await JS.InvokeVoidAsync("sailorEnterToSend.wire", _textareaId, _selfRef);
            }
            catch
            {
                // JS interop is only available after the browser loads; ignore failures in component tests.
            }
        }
    }

    /// <summary>
    /// Invoked from the keydown-guard JS module to send the current draft. Marked
    /// <see cref="JSInvokableAttribute"/> so the browser can reach this from JS. No event handler
    /// renders afterwards on this path, so it renders itself once the send has cleared _sending.
    /// </summary>
    [JSInvokable]
    public Task SendFromKeyboardAsync() => InvokeAsync(async () => { await SendInternal(); StateHasChanged(); });

    /// <summary>
    /// _selfRef is still null if the component is disposed before its first render completed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _selfRef?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Whether the current composer state allows sending (text or an attachment).</summary>
    private bool CanSend() => !string.IsNullOrWhiteSpace(_text) || _attachments.Count > 0;

    /// <summary>
    /// The guard is re-checked here because the keyboard path reaches this method without going
    /// through the disabled button.
    /// </summary>
    private async Task SendInternal()
    {
        if (InputDisabled || !CanSend())
        {
            return;
        }

        var content = _text.Trim();
        _sending = true;
        try
        {
            // Only a single token counts as a command. "/Help" goes to OnSlashCommand as "/help",
            // while "/help me" is sent as an ordinary message. Pending attachments are left in
            // place when a command runs.
            if (content.StartsWith("/", StringComparison.Ordinal) && !content.Contains(' '))
            {
                await OnSlashCommand.InvokeAsync(content.ToLowerInvariant());
                _text = string.Empty;
                return;
            }

            // The submission gets a copy, and the draft and attachments are cleared before OnSend
            // is awaited, so a send still in flight cannot pick them up again. Nothing is restored
            // if OnSend throws.
            var attachments = _attachments.ToList();
            _attachments.Clear();
            _text = string.Empty;
            await OnSend.InvokeAsync(new ComposerSubmission(content, attachments));
        }
        finally
        {
            // Reset in finally so a throwing host callback cannot leave the input disabled.
            _sending = false;
        }
    }

    /// <summary>
    /// Fires the host's cancel path (<see cref="OnStop"/>) when the stop button is pressed.
    /// The button is disabled while a cancel is already in flight, so it can't be mashed
    /// into multiple concurrent cancel requests. Always clears that flag in a <c>finally</c>,
    /// even if cancellation errors, so a transport failure can't wedge the button.
    /// </summary>
    private async Task StopInternal()
    {
        if (_cancelling)
        {
            return;
        }

        _cancelling = true;
        try
        {
            await OnStop.InvokeAsync();
        }
        finally
        {
            _cancelling = false;
        }
    }

    private async Task OnFilePicked(InputFileChangeEventArgs e)
    {
        if (InputDisabled || FileTransfer is null)
        {
            return;
        }

        // One flag covers the whole batch: it disables input and shows a single pending chip until
        // every file has been tried.
        _uploading = true;
        try
        {
            // GetMultipleFiles throws when more than 10 files are picked. That throw happens
            // outside the per-file try, so the whole batch fails and is reported below, and the
            // finally still clears _uploading.
            foreach (var file in e.GetMultipleFiles(10))
            {
                try
                {
                    // Checked before opening the stream so the user gets a readable size message.
                    // Integer division truncates, so a file of 52,953,088 bytes (50.5 MB) is
                    // rejected but reported as "50 MB".
                    if (file.Size > 50L * 1024 * 1024)
                    {
                        var fileSizeInMb = file.Size / 1024 / 1024;
                        await NotifyError($"Failed to attach \"{file.Name}\": Supplied file with size {fileSizeInMb} MB exceeds the maximum size of 50 MB.");
                        continue;
                    }

                    // OpenReadStream defaults to a 512,000-byte limit and throws when a file
                    // exceeds it, so the limit has to be raised to the same 50 MB cap.
                    await using var stream = file.OpenReadStream(maxAllowedSize: 50L * 1024 * 1024);
                    // The upload is not tied to the stop button and cannot be cancelled from here.
                    var upload = await FileTransfer.UploadAsync(file.Name, file.ContentType, file.Size, stream, CancellationToken.None);
                    // An attachment is added only after its upload returns a file id.
                    _attachments.Add(new MessageAttachmentDto(upload.FileId, file.Name));
                }
                catch (Exception ex)
                {
                    // A failure is reported per file, and the loop moves on to the remaining
                    // files.
                    await NotifyError($"Failed to attach \"{file.Name}\": {ex.Message}");
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            await NotifyError($"Failed to attach files: {ex.Message}");
        }
        finally
        {
            _uploading = false;
            StateHasChanged();
        }
    }

    private async ValueTask NotifyError(string message)
    {
        // Without a sink, attachment errors are dropped silently.
        if (NotificationSink is not null)
        {
            await NotificationSink.ErrorAsync(message);
        }
    }

    private void RemoveAttachment(MessageAttachmentDto att) => _attachments.Remove(att);

    /// <summary>
    /// A user's submitted draft: the (already slash-command-screened) text and any
    /// uploaded attachments to send with it.
    /// </summary>
    public sealed record ComposerSubmission(
        string Content,
        IReadOnlyList<MessageAttachmentDto> Attachments);
}
