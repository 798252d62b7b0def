namespace Sailor.AI.EmbeddedChat.Contracts.Content;

using System.Text.Json;
using Sailor.AI.EmbeddedChat.Contracts.Artifacts;

/// <summary>One rich block of an assistant message; <see cref="Kind"/> is its wire type.</summary>
public abstract record ContentBlock(string Kind);

/// <summary>Markdown text.</summary>
public sealed record TextContentBlock(string Text) : ContentBlock("text");

/// <summary>Choices the user can click to send.</summary>
public sealed record ActionContentBlock(IReadOnlyList<ContentActionChoice> Choices) : ContentBlock("action-chips");

/// <summary>One clickable choice; <see cref="Value"/> is what is sent.</summary>
public sealed record ContentActionChoice(string Label, string Value);

/// <summary>A chart, its spec in the shapes <c>ChartBlock</c> reads.</summary>
public sealed record ChartContentBlock(JsonElement Spec) : ContentBlock("chart");

/// <summary>A native artifact.</summary>
public sealed record ArtifactContentBlock(NativeArtifactDescriptor Descriptor) : ContentBlock("artifact");

/// <summary>A file to download.</summary>
public sealed record FileContentBlock(string? FileId, string? Path, string FileName, string? FileTypeShortName, string? Description) : ContentBlock("file");

/// <summary>A table of text cells.</summary>
public sealed record TableContentBlock(string? Caption, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string?>> Rows) : ContentBlock("table");

/// <summary>Cited sources.</summary>
public sealed record CitationContentBlock(IReadOnlyList<ContentCitation> Citations) : ContentBlock("citations");

/// <summary>One cited source.</summary>
public sealed record ContentCitation(string? Url, string? Title, string? Snippet);

/// <summary>An error the assistant reports inline.</summary>
public sealed record ErrorContentBlock(string Message, string? Detail) : ContentBlock("error");

/// <summary>Reads content blocks from their JSON wire form.</summary>
public static class ContentBlockCodec
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads a JSON array of block objects, each named by its string <c>"type"</c>. Unknown and
    /// malformed entries are skipped; anything but an array gives an empty list.
    /// </summary>
    public static IReadOnlyList<ContentBlock> ReadBlocks(JsonElement blocks)
    {
        List<ContentBlock> result = [];
        if (blocks.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (JsonElement item in blocks.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("type", out JsonElement type)
                || type.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            try
            {
                ContentBlock? block = type.GetString() switch
                {
                    "text" => item.Deserialize<TextContentBlock>(JsonOptions),
                    "action-chips" => item.Deserialize<ActionContentBlock>(JsonOptions),
                    "chart" => item.Deserialize<ChartContentBlock>(JsonOptions),
                    "artifact" => item.Deserialize<ArtifactContentBlock>(JsonOptions),
                    "file" => item.Deserialize<FileContentBlock>(JsonOptions),
                    "table" => item.Deserialize<TableContentBlock>(JsonOptions),
                    "citations" => item.Deserialize<CitationContentBlock>(JsonOptions),
                    "error" => item.Deserialize<ErrorContentBlock>(JsonOptions),
                    _ => null,
                };
                if (block is not null && IsComplete(block))
                {
                    result.Add(block);
                }
            }
            catch (JsonException)
            {
                // A malformed entry is skipped; the rest of the message still renders.
            }
        }

        return result;
    }

    /// <summary>Whether the URL is an absolute http or https URL.</summary>
    public static bool IsSafeHttpUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>A block missing a part its renderer reads is treated as malformed.</summary>
    private static bool IsComplete(ContentBlock block) => block switch
    {
        TextContentBlock b => b.Text is not null,
        ActionContentBlock b => b.Choices is not null && b.Choices.All(c => c is { Label: not null, Value: not null }),
        ChartContentBlock b => b.Spec.ValueKind == JsonValueKind.Object,
        ArtifactContentBlock b => b.Descriptor is not null,
        FileContentBlock b => b.FileName is not null && (b.FileId is not null || b.Path is not null),
        TableContentBlock b => b.Columns is not null && b.Rows is not null && b.Rows.All(r => r is not null),
        CitationContentBlock b => b.Citations is not null && b.Citations.All(c => c is not null),
        ErrorContentBlock b => b.Message is not null,
        _ => false,
    };
}
