namespace Sailor.AI.EmbeddedChat;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

using Sailor.AI.EmbeddedChat.Contracts.Chat;

/// <summary>
/// Typed client for Sailor's own chat API. The embedding product attaches no identity of
/// its own: the host's Sailor token is supplied by a delegate and sent as the Bearer.
/// </summary>
public sealed class EmbeddedChatClient
{
    private readonly HttpClient _http;
    private readonly string _chatApiPath;
    private readonly Func<CancellationToken, ValueTask<string>> _tokenAccessor;

    /// <summary>Initializes a new instance of the <see cref="EmbeddedChatClient"/> class.</summary>
    /// <param name="http">Sailor host http client (BaseAddress preset to the Sailor host).</param>
    /// <param name="chatApiPath">Chat API base path, for example "api/Chats".</param>
    /// <param name="tokenAccessor">Supplies the current Sailor access token.</param>
    public EmbeddedChatClient(HttpClient http, string chatApiPath, Func<CancellationToken, ValueTask<string>> tokenAccessor)
    {
        _http = http;
        // The trailing slash is removed because every route appends "/{chatId}". Without this,
        // "api/Chats/" would produce "api/Chats//…".
        _chatApiPath = chatApiPath.TrimEnd('/');
        _tokenAccessor = tokenAccessor;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The token is fetched for every request, so a refreshed token is used at once. A blank
        // token sends no Authorization header rather than an empty Bearer.
        string token = await _tokenAccessor(ct);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await _http.SendAsync(request, ct);
    }

    /// <summary>Fetches the chat detail payload.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<ChatDetailsDto?> GetAsync(System.Guid chatId, CancellationToken ct = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, $"{_chatApiPath}/{chatId}");
        using HttpResponseMessage resp = await SendAsync(request, ct);
        // A 404 becomes null so callers can treat the chat as absent. Any other error status
        // throws HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<ChatDetailsDto>(cancellationToken: ct);
    }

    /// <summary>Sends a user message.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="content">Message text.</param>
    /// <param name="attachments">Optional attachments.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<SendMessageResponseDto?> SendMessageAsync(
        System.Guid chatId,
        string content,
        IReadOnlyList<MessageAttachmentDto>? attachments = null,
        CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/messages")
        {
            Content = JsonContent.Create(new SendMessageRequestDto(content, attachments)),
        };
        using HttpResponseMessage resp = await SendAsync(req, ct);
        // An error status throws. A success whose body is JSON null returns null.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<SendMessageResponseDto>(cancellationToken: ct);
    }

    /// <summary>Renames a chat.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="title">The new title.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task RenameAsync(System.Guid chatId, string title, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/title")
        {
            Content = JsonContent.Create(new RenameChatRequestDto(title)),
        };
        using HttpResponseMessage resp = await SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Sets the show-reasoning preference for the chat.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="showReasoning">Whether reasoning is shown to the user.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task SetShowReasoningAsync(System.Guid chatId, bool showReasoning, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/show-reasoning")
        {
            Content = JsonContent.Create(new SetShowReasoningRequestDto(showReasoning)),
        };
        using HttpResponseMessage resp = await SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Archives a chat.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task ArchiveAsync(System.Guid chatId, CancellationToken ct = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/archive");
        using HttpResponseMessage resp = await SendAsync(request, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Restores an archived chat.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task RestoreAsync(System.Guid chatId, CancellationToken ct = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/restore");
        using HttpResponseMessage resp = await SendAsync(request, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Approves or declines a proposed tool mutation.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="operationId">The mutation operation id from the event payload.</param>
    /// <param name="decision">The decision.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<MutationReviewResolutionDto?> DecideMutationAsync(System.Guid chatId, System.Guid operationId, string decision, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/mutations/{operationId}/decision")
        {
            Content = JsonContent.Create(new MutationDecisionRequestDto(decision)),
        };
        using HttpResponseMessage resp = await SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // Success has already been ensured, so null here means the decision was accepted with no
        // body: either 204 or a zero Content-Length. An unknown length, such as a chunked
        // response, is still parsed as JSON.
        if (resp.StatusCode == HttpStatusCode.NoContent || resp.Content.Headers.ContentLength == 0)
        {
            return null;
        }

        return await resp.Content.ReadFromJsonAsync<MutationReviewResolutionDto>(cancellationToken: ct);
    }

    /// <summary>Submits a structured form response.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="toolUseId">The tool-use id of the form.</param>
    /// <param name="formData">The form data to submit.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<FormSubmissionResponseDto?> SubmitFormAsync(System.Guid chatId, string toolUseId, Dictionary<string, object?> formData, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/forms/{toolUseId}/submit")
        {
            Content = JsonContent.Create(new SubmitFormRequestDto(formData)),
        };
        using HttpResponseMessage resp = await SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<FormSubmissionResponseDto>(cancellationToken: ct);
    }

    /// <summary>Cancels a form submission.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="toolUseId">The tool-use id of the form.</param>
    /// <param name="reason">Optional cancellation reason.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<FormSubmissionResponseDto?> CancelFormAsync(System.Guid chatId, string toolUseId, string? reason = null, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/forms/{toolUseId}/cancel")
        {
            Content = JsonContent.Create(new CancelFormRequestDto(reason)),
        };
        using HttpResponseMessage resp = await SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<FormSubmissionResponseDto>(cancellationToken: ct);
    }

    /// <summary>Fetches persisted chat events.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="limit">Maximum events to return.</param>
    /// <param name="ct">Cancellation.</param>
    public Task<IReadOnlyList<ChatEventDto>> GetEventsAsync(System.Guid chatId, int limit = 500, CancellationToken ct = default) =>
        this.GetEventsAsync(chatId, afterSequence: null, limit, ct);

    /// <summary>Fetches chat events after a sequence number.</summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="afterSequence">Only events with a higher sequence number.</param>
    /// <param name="limit">Maximum events to return.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<IReadOnlyList<ChatEventDto>> GetEventsAsync(System.Guid chatId, long? afterSequence, int limit = 500, CancellationToken ct = default)
    {
        // The limit and afterSequence are sent unchanged, with no range check, so the server
        // decides what it accepts.
        string query = $"{_chatApiPath}/{chatId}/events?limit={limit}";
        if (afterSequence.HasValue)
        {
            // When afterSequence is null the parameter is left out entirely, which the overload
            // without it relies on to read from the start.
            query += $"&afterSequence={afterSequence.Value}";
        }

        using HttpRequestMessage req = new(HttpMethod.Get, query);
        using HttpResponseMessage resp = await SendAsync(req, ct);
        // A missing chat gives an empty list, never null. A JSON null body is also mapped to empty
        // below.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return Array.Empty<ChatEventDto>();
        }

        resp.EnsureSuccessStatusCode();
        IReadOnlyList<ChatEventDto>? events = await resp.Content.ReadFromJsonAsync<IReadOnlyList<ChatEventDto>>(cancellationToken: ct);
        return events ?? Array.Empty<ChatEventDto>();
    }

    /// <summary>
    /// Cancels the chat's in-flight agent turn.
    /// </summary>
    /// <param name="chatId">The chat id.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>True when the server answered No Content or Not Found; false for any other success status.</returns>
    public async Task<bool> CancelTurnAsync(System.Guid chatId, CancellationToken ct = default)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{_chatApiPath}/{chatId}/cancel");
        using HttpResponseMessage resp = await SendAsync(req, ct);
        // A 404 counts as cancelled because there is nothing left to cancel. Any other 2xx status
        // returns false, and error statuses throw.
        if (resp.StatusCode == HttpStatusCode.NoContent || resp.StatusCode == HttpStatusCode.NotFound)
        {
            return true;
        }

        resp.EnsureSuccessStatusCode();
        return false;
    }
}
