namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// A display-ready tool-produced image living on a turn. The framework owns these refs — a tool
/// never names one; its result carries bytes (ImageResult artifact) OR paths, and the shell's
/// OS-level FileResult channel materializes the paths. In the browser an image is fetched on its
/// UNLISTED endpoint (API 6.0.218) with the slot token in an
/// <c>X-SAILOR-IMAGE-TOKEN</c> header, so the bytes are displayed WITHOUT ever entering the
/// user's chat-files library (the privacy contract: the user doesn't accrue
/// company-confidential OS artifacts as their own chat files). <c>FileId</c> is the native
/// shell's file id (consumed natively; not part of the browser endpoint).
/// Files the user attached via the API (this feature's attach flow) are NOT displayed
/// on the turn — that proposal was withdrawn after human review, which found routine file
/// handling badges on every turn noise. The model still sees
/// attachments through the ordinary native-file mechanism.
/// </summary>
public sealed record ToolImageRef(string FileId, string Path, string Caption, string MimeType);
