namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// A FILE-channel result (any non-image native file) the tool produced and then handed to the
/// shell, surfaced on the tool-result turn card as a download-link-styled file chip — the
/// user's PRIMARY reason to want the file (drafting tools
/// emit legal documents). In the browser, the chip's click handler intercepts, blob-
/// downloads the file from the slot's token-scoped chat-files endpoint, and fires
/// <c>Windows.System.Launcher.LaunchFileAsync</c> on the user's machine — see
/// <c>tools.md</c> "Delivering a file to the user". <c>Path</c> is the native
/// on-disk path (accepted by <c>SystemChatFileStorage</c>); <c>FileName</c> the name to download
/// it as; <c>FileTypeShortName</c> the chip's overlay label (the same
/// seven-rung ladder ChatFileResult binds).
/// </summary>
public sealed record ToolFileRef(
    string FileId,
    string Path,
    string FileName,
    string FileTypeShortName,
    // Optional ToolFileResult.Description; the browser renders it as the chip's inner caption line.
    string Description);
