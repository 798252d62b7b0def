/*
 * Renders one file attachment as a card with a type icon, the file name, an optional type badge
 * and a download button. Clicking the button runs DownloadAsync, which fetches the bytes through
 * the supplied transfer service, resolves a file name and MIME type from them, and passes the
 * content as base64 to a JS function. The _busy flag is read by both the render and the download
 * method: it disables the button, swaps the icon for a spinner and blocks overlapping downloads.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Sailor.AI.Integration.Contracts;

namespace Sailor.AI.EmbeddedChat;

public class ChatFile : ComponentBase
{
    /// <summary>
    /// CSS for the card, emitted as raw markup after the card on every render of every instance;
    /// the .spin rule is what animates the busy icon.
    /// </summary>
    private const string Styles =
        "<style>\n    .tl-chat-file-strip {\n        display: flex;\n        flex-direction: column;\n        gap: 6px;\n        margin: 6px 0 2px 0;\n    }\n\n" +
        "    .tl-chat-file {\n        display: flex;\n        align-items: center;\n        gap: 10px;\n        max-width: 420px;\n        padding: 8px 10px;\n        background: #fff;\n        border: 1px solid #dee2e6;\n        border-radius: 8px;\n    }\n\n" +
        "    .tl-chat-file-icon {\n        font-size: 1.5rem;\n        color: #0d6efd;\n        flex-shrink: 0;\n    }\n\n" +
        "    .tl-chat-file-body {\n        flex-grow: 1;\n        min-width: 0;\n    }\n\n" +
        "    .tl-chat-file-name {\n        font-weight: 500;\n        overflow: hidden;\n        text-overflow: ellipsis;\n        white-space: nowrap;\n    }\n\n" +
        "    .tl-chat-file-badge {\n        font-weight: 400;\n    }\n\n" +
        "    .tl-chat-file-btn {\n        flex-shrink: 0;\n    }\n\n" +
        "    .tl-chat-file .spin {\n        animation: tl-chat-file-spin 0.8s linear infinite;\n    }\n\n" +
        "    @keyframes tl-chat-file-spin {\n        to { transform: rotate(360deg); }\n    }\n</style>";

    [Parameter][EditorRequired] public ToolFileRef File { get; set; } = null!;

    [Parameter] public IEmbeddedFileTransfer? FileTransfer { get; set; }

    [Inject] private ILogger<ChatFile> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// True while DownloadAsync runs; it disables the button in the render and makes a second click
    /// return early, so each card runs one download at a time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Maps the lowercased extension to an icon class, so "Report.XLSX" gives ".xlsx" and then
    /// "bi-filetype-xlsx"; a name with no extension yields an empty string and falls to the generic
    /// download icon.
    /// </summary>
    private string IconClass => Path.GetExtension(File.FileName)?.ToLowerInvariant() switch
    {
        ".csv"          => "bi-filetype-csv",
        ".xls" or ".xlsx" => "bi-filetype-xlsx",
        ".doc" or ".docx" => "bi-filetype-docx",
        ".pdf"          => "bi-filetype-pdf",
        ".json"         => "bi-filetype-json",
        ".md"           => "bi-filetype-md",
        ".txt"          => "bi-filetype-txt",
        _               => "bi-file-earmark-arrow-down"
    };

    /// <summary>
    /// The sequence numbers are fixed literals that let the renderer match frames between renders;
    /// keep each one unique and in source order when adding elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-chat-file");
        builder.AddAttribute(2, "title", File.Description ?? File.FileName);

        builder.OpenElement(3, "i");
        builder.AddAttribute(4, "class", $"bi {IconClass} tl-chat-file-icon");
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "tl-chat-file-body");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "tl-chat-file-name");
        builder.AddContent(10, File.FileName);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(File.FileTypeShortName))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "badge bg-light text-dark tl-chat-file-badge");
            builder.AddContent(13, File.FileTypeShortName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn btn-sm btn-outline-primary tl-chat-file-btn");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "disabled", _busy || FileTransfer is null);
        // ComponentBase re-renders when the handler first yields and again when it completes,
        // which is how the spinner appears during the download and clears after finally resets
        // _busy.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
        builder.AddAttribute(20, "title", "Download");
        builder.OpenElement(21, "i");
        builder.AddAttribute(22, "class", "bi " + (_busy ? "bi-arrow-clockwise spin" : "bi-download"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n\n");
        builder.AddMarkupContent(24, Styles);
    }

    private async Task DownloadAsync()
    {
        if (_busy || FileTransfer is null) return;
        _busy = true;
        try
        {
            var bytes = await FileTransfer.DownloadAsync(File.FileId, File.Path);
            // A null or empty result is logged and dropped rather than saved as an empty file.
            if (bytes is null || bytes.Length == 0)
            {
                Logger.LogWarning("Download returned no bytes for file {Name} (fileId={FileId}, path={Path})",
                    File.FileName, File.FileId, File.Path);
                return;
            }

            // The id falls back to Path when FileId is blank, and only the leading bytes are
            // passed: a 5-byte file sends all 5, a larger one its first 16.
            var (fileName, mime) = DownloadFileNaming.Resolve(
                File.FileName,
                string.IsNullOrWhiteSpace(File.FileId) ? File.Path : File.FileId,
                bytes.AsSpan(0, Math.Min(16, bytes.Length)));

            // The whole file crosses to the JS function as one base64 string, along with the
            // resolved name and MIME type.
            await JS.InvokeVoidAsync("sailorDownload", fileName, Convert.ToBase64String(bytes), mime);
        }
        catch (Exception ex)
        {
            // Failures from the transfer or the JS call are logged and swallowed; the user sees
            // only the button re-enable.
            Logger.LogWarning(ex, "Failed to download file {Name}", File.FileName);
        }
        finally
        {
            _busy = false;
        }
    }
}
