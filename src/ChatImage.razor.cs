/*
 * Shows a screenshot attached to a chat message. On initialization it asks the transfer service
 * for a base64 preview and turns it into a data URL. A loading note shows until that finishes;
 * then the component shows either the image, clickable to enlarge, with an optional caption, or,
 * if no preview came back, a button that downloads the full file through DownloadAsync and a JS
 * function. The _loading, _dataUrl and _downloading fields choose which of these is rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Sailor.AI.Integration.Contracts;

namespace Sailor.AI.EmbeddedChat;

public class ChatImage : ComponentBase
{
    [Parameter][EditorRequired] public ToolImageRef Image { get; set; } = null!;

    [Parameter] public IEmbeddedFileTransfer? FileTransfer { get; set; }

    [Inject] private ILogger<ChatImage> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private string? _dataUrl;
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync completes, shows the loading
    /// note; finally clears it even on error or a missing service, and ComponentBase then
    /// re-renders.
    /// </summary>
    private bool _loading = true;
    private bool _expanded;
    private bool _downloading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-chat-image");

        if (_loading)
        {
            builder.AddMarkupContent(2, "<div class=\"tl-chat-image-loading\">Loading screenshot…</div>");
        }
        else if (_dataUrl is not null)
        {
            builder.OpenElement(3, "figure");
            // Expanding only toggles a CSS class through Toggle; the image data is not reloaded.
            builder.AddAttribute(4, "class", "tl-chat-image-figure " + (_expanded ? "tl-chat-image-expanded" : ""));
            builder.OpenElement(5, "img");
            builder.AddAttribute(6, "src", _dataUrl);
            builder.AddAttribute(7, "alt", Image.Caption ?? "screenshot");
            builder.AddAttribute(8, "class", "tl-chat-image-img");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.AddAttribute(10, "title", _expanded ? "Click to shrink" : "Click to enlarge");
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(Image.Caption))
            {
                builder.OpenElement(11, "figcaption");
                builder.AddAttribute(12, "class", "tl-chat-image-caption");
                builder.AddContent(13, Image.Caption);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "tl-chat-image-fallback");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "disabled", _downloading || FileTransfer is null);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
            // ?? binds tighter than ?:, so the label reads "Downloading…" while busy and otherwise
            // the caption or "Download screenshot".
            builder.AddContent(19, _downloading ? "Downloading…" : Image.Caption ?? "Download screenshot");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // With no service the method returns early and _dataUrl stays null, so the disabled
            // fallback button is shown.
            if (FileTransfer is null) return;
            var preview = await FileTransfer.GetImagePreviewAsync(Image.FileId, Image.Path);
            if (!string.IsNullOrEmpty(preview?.ImageBase64))
            {
                // The preview's MIME type wins when it is non-blank, then the image's own type,
                // then image/png; a blank preview type and a null image type give
                // "data:image/png;base64,...".
                var mime = string.IsNullOrWhiteSpace(preview!.MimeType) ? Image.MimeType ?? "image/png" : preview.MimeType;
                _dataUrl = $"data:{mime};base64,{preview.ImageBase64}";
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load chat image (fileId={FileId}, path={Path})", Image.FileId, Image.Path);
        }
        finally
        {
            _loading = false;
        }
    }

    private void Toggle() => _expanded = !_expanded;

    private async Task DownloadAsync()
    {
        if (_downloading || FileTransfer is null) return;
        _downloading = true;
        try
        {
            var bytes = await FileTransfer.DownloadAsync(Image.FileId, Image.Path);
            if (bytes.Length == 0) return;

            // The fallback name "screenshot" is passed only when there is no path; with a path the
            // name argument is null and the path goes in alone, along with up to 16 leading bytes
            // and the image's known MIME type.
            var (fileName, mime) = DownloadFileNaming.Resolve(
                string.IsNullOrWhiteSpace(Image.Path) ? "screenshot" : null,
                Image.Path,
                bytes.AsSpan(0, Math.Min(16, bytes.Length)),
                Image.MimeType);

            await JS.InvokeVoidAsync("sailorDownload", fileName, Convert.ToBase64String(bytes), mime);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to download chat image (fileId={FileId}, path={Path})", Image.FileId, Image.Path);
        }
        finally
        {
            _downloading = false;
        }
    }
}
