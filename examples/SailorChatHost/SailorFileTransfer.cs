/*
 * Uploads and fetches chat files through Sailor's api/Files routes for the panel. Every request is
 * built by RequestAsync, which first gets a current session and puts its token in a Bearer header.
 * The request is then sent with the named client from the factory. Downloads and image previews
 * share GetAsync, which returns a response the caller reads and disposes.
 */
namespace SailorChatHost;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using Sailor.AI.EmbeddedChat;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;

/// <summary>The host's file bridge: Sailor's files routes, called with the session's token.</summary>
public sealed class SailorFileTransfer(ISailorSessionProvider sessions, IHttpClientFactory clients) : IEmbeddedFileTransfer
{
    /// <inheritdoc/>
    public async Task<EmbeddedFileUpload> UploadAsync(string fileName, string contentType, long size, Stream content, CancellationToken cancellationToken)
    {
        // Escaping keeps spaces or ampersands in a name from breaking the query; "a b.txt" is sent
        // as "a%20b.txt".
        string query = $"api/Files?name={Uri.EscapeDataString(fileName)}&contentType={Uri.EscapeDataString(contentType)}";
        using HttpRequestMessage request = await RequestAsync(HttpMethod.Post, query);
        request.Content = new StreamContent(content);
        using HttpResponseMessage response = await clients.CreateClient(SailorHostSession.HttpClientName).SendAsync(request, cancellationToken);
        // A non-success status throws before the body is read as an upload result.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<EmbeddedFileUpload>(cancellationToken))!;
    }

    /// <inheritdoc/>
    public async Task<byte[]> DownloadAsync(string? fileId, string? path)
    {
        using HttpResponseMessage response = await GetAsync(fileId);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <inheritdoc/>
    public async Task<EmbeddedImagePreview?> GetImagePreviewAsync(string? fileId, string? path)
    {
        using HttpResponseMessage response = await GetAsync(fileId);
        // The preview's MIME type is the server's Content-Type media type, or null when the
        // response has none.
        return new EmbeddedImagePreview(Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync()), response.Content.Headers.ContentType?.MediaType);
    }

    private async Task<HttpResponseMessage> GetAsync(string? fileId)
    {
        using HttpRequestMessage request = await RequestAsync(HttpMethod.Get, $"api/Files/{Uri.EscapeDataString(fileId ?? string.Empty)}");
        HttpResponseMessage response = await clients.CreateClient(SailorHostSession.HttpClientName).SendAsync(request);
        // EnsureSuccessStatusCode returns the same response, so the caller's using disposes it
        // after reading.
        return response.EnsureSuccessStatusCode();
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, string path)
    {
        // The ExpiredToken reason with no chat id asks the provider for a current token on every
        // call; the call cannot be cancelled.
        SailorEmbeddedSession session = await sessions.GetOrRefreshAsync(new EmbeddedSessionRequest(EmbeddedSessionRefreshReason.ExpiredToken, null), CancellationToken.None);
        HttpRequestMessage request = new(method, new Uri(sessions.SailorBaseUri!, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return request;
    }
}
