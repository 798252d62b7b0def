namespace Sailor.AI.Integration.Contracts;

using System.Text;

/// <summary>Names a downloaded file and finds its MIME type.</summary>
public static class DownloadFileNaming
{
    private const string Fallback = "download";

    private static readonly Dictionary<string, string> MimeByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".svg"] = "image/svg+xml",
        [".pdf"] = "application/pdf",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".zip"] = "application/zip",
        [".txt"] = "text/plain",
        [".csv"] = "text/csv",
        [".md"] = "text/markdown",
        [".json"] = "application/json",
    };

    /// <summary>
    /// Resolves the download's name and MIME type. The type is the one the leading bytes show
    /// (PNG, JPEG, GIF, PDF, ZIP-based office files), else the hint, else the name's extension,
    /// else text/plain for bytes that read as text, else application/octet-stream. The name is the
    /// given one, else the last segment of <paramref name="idOrPath"/>, else "download", with the
    /// type's extension added when it has none.
    /// </summary>
    /// <param name="fileName">The file's own name, if known.</param>
    /// <param name="idOrPath">The file id or path it was fetched by.</param>
    /// <param name="head">The file's first bytes.</param>
    /// <param name="mimeHint">A MIME type the caller already has.</param>
    public static (string FileName, string MimeType) Resolve(string? fileName, string? idOrPath, ReadOnlySpan<byte> head, string? mimeHint = null)
    {
        string name = !string.IsNullOrWhiteSpace(fileName)
            ? fileName.Trim()
            : idOrPath?.Split('/', '\\').LastOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? Fallback;
        string extension = Path.GetExtension(name);

        string mime = Sniff(head, extension)
            ?? (string.IsNullOrWhiteSpace(mimeHint) ? null : mimeHint.Trim())
            ?? MimeByExtension.GetValueOrDefault(extension)
            ?? (IsText(head) ? "text/plain" : "application/octet-stream");

        if (string.IsNullOrEmpty(extension)
            && MimeByExtension.FirstOrDefault(p => p.Value == mime).Key is { } added)
        {
            name += added;
        }

        return (name, mime);
    }

    private static string? Sniff(ReadOnlySpan<byte> head, string extension)
    {
        if (head.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return "image/png";
        if (head.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        if (head.StartsWith("GIF8"u8)) return "image/gif";
        if (head.StartsWith("%PDF"u8)) return "application/pdf";
        if (head.StartsWith("PK\u0003\u0004"u8))
        {
            // Office files are ZIP archives; the extension tells which kind.
            return extension.ToLowerInvariant() is ".docx" or ".xlsx" or ".pptx"
                ? MimeByExtension[extension]
                : "application/zip";
        }

        return null;
    }

    private static bool IsText(ReadOnlySpan<byte> head)
    {
        if (head.IsEmpty || head.Contains((byte)0))
        {
            return false;
        }

        // A multi-byte character cut at the end of the head still counts as text.
        string text = Encoding.UTF8.GetString(head);
        return text.TrimEnd('\uFFFD').All(c => !char.IsControl(c) || c is '\n' or '\r' or '\t');
    }
}
