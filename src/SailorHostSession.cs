/*
 * Opens and keeps a Sailor chat session for a signed-in user of an embedding site. Both public
 * entry points take a single-entry semaphore, get the host's token, post to the bind endpoint when
 * needed, and wrap the token and the bound chat into a session with an expiry and a refresh time.
 * The bound chat lives in a field shared across calls on this scoped instance, and its id is
 * written to browser localStorage through JS interop so a later bind can resume it. Failures
 * surface as SailorSessionException, whose flag separates sign-in problems from other ones.
 */
namespace Sailor.AI.EmbeddedChat;

using System.Net;
using System.Net.Http.Json;

using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Stingray.UserManagement.Sso.Client;

/// <summary>
/// The embedded site's Sailor session. The host owns the sign-in and hands Sailor the
/// access token it already has; Sailor binds a chat for the user and hands back the chat
/// id. The last chat id is kept in localStorage only as a cached resume pointer.
/// </summary>
public sealed class SailorHostSession : ISailorSessionProvider
{
    /// <summary>The named http client every Sailor call uses.</summary>
    public const string HttpClientName = "Sailor.AI.EmbeddedChat.Host";

    /// <summary>
    /// Subtracted from the token expiry so callers refresh before the token lapses; a token
    /// expiring in ten minutes gets a refresh time of nine and a half minutes.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(30);

    /// <summary>
    /// TokenAsync treats an InvalidOperationException from this delegate as the sign-in not being
    /// available yet, not as a failure.
    /// </summary>
    private readonly Func<ValueTask<string?>> _token;
    private readonly IHttpClientFactory _clients;
    private readonly IJSRuntime _js;
    private readonly IOptions<SailorHostOptions> _options;
    /// <summary>
    /// Last successful bind, null until the first one succeeds; it is written only inside the gated
    /// methods, while ConnectedUsername reads it without the gate.
    /// </summary>
    private EmbeddedChatBinding? _binding;
    /// <summary>
    /// Serializes GetOrRefreshAsync and StartNewChatAsync so only one bind runs at a time on this
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    internal SailorHostSession(Func<ValueTask<string?>> token, IHttpClientFactory clients, IJSRuntime js, IOptions<SailorHostOptions> options)
    {
        _token = token;
        _clients = clients;
        _js = js;
        _options = options;
    }

    private SailorHostOptions Options => _options.Value;

    /// <summary>
    /// Scoped by system id, so different products on the same origin keep separate resume pointers.
    /// </summary>
    private string LastChatKey => "sailor." + this.Options.SystemId + ".lastChatId";

    /// <inheritdoc/>
    public bool IsEnabled => this.Options.Enabled && this.SailorBaseUri is not null;

    /// <inheritdoc/>
    public Uri? SailorBaseUri => Uri.TryCreate(this.Options.SailorBaseUrl?.TrimEnd('/') + "/", UriKind.Absolute, out Uri? uri) ? uri : null;

    /// <inheritdoc/>
    public SailorChatConfiguration ChatConfiguration => new(
        this.SailorBaseUri ?? throw new InvalidOperationException("Configure SailorIntegration:SailorBaseUrl."),
        SailorChatExperienceMode.Auto,
        "api/Chats",
        "notificationhub",
        true,
        false,
        null);

    /// <inheritdoc/>
    public string? ConnectedUsername => this._binding?.User.Username;

    /// <inheritdoc/>
    public async ValueTask<SailorEmbeddedSession> GetOrRefreshAsync(EmbeddedSessionRequest request, CancellationToken cancellationToken)
    {
        await this._gate.WaitAsync(cancellationToken);
        try
        {
            string token = await this.TokenAsync();
            // Rebinds only when nothing is bound yet or a different chat is requested; a request
            // without a chat id reuses the current binding. The token is still fetched on every
            // call, so the returned session carries the current token.
            if (this._binding is null || (request.RequestedChatId is { } requested && requested != this._binding.ChatId))
            {
                // An explicit request wins; otherwise the cached localStorage id is used, or null
                // when none is usable.
                await this.BindAsync(token, request.RequestedChatId ?? await this.ReadLastChatAsync(), cancellationToken);
            }

            // _binding is non-null here: it was already set, BindAsync set it, or BindAsync threw.
            return Session(token, this._binding!);
        }
        finally
        {
            this._gate.Release();
        }
    }

    /// <inheritdoc/>
    public async ValueTask<SailorEmbeddedSession> StartNewChatAsync(CancellationToken cancellationToken = default)
    {
        await this._gate.WaitAsync(cancellationToken);
        try
        {
            string token = await this.TokenAsync();
            // Binding with a null chat id always replaces the current chat and overwrites the
            // cached id.
            await this.BindAsync(token, chatId: null, cancellationToken);
            return Session(token, this._binding!);
        }
        finally
        {
            this._gate.Release();
        }
    }

    private async Task<string> TokenAsync()
    {
        // Checked first, which also guarantees the non-null SailorBaseUri that BindAsync relies
        // on.
        if (!this.IsEnabled)
        {
            throw new SailorSessionException("The Sailor assistant is not enabled.", unauthorized: false);
        }

        string? token;
        try
        {
            token = await this._token();
        }
        catch (InvalidOperationException ex)
        {
            // The host has no token yet. This is a not-yet, not a failure.
            throw new SailorSessionException("The sign-in session is not available yet.", unauthorized: false, ex);
        }

        // A null, empty or whitespace token is flagged unauthorized so the caller knows to retry
        // sign-in.
        return !string.IsNullOrWhiteSpace(token) ? token : throw new SailorSessionException("You are not signed in. Sign in again and retry.", unauthorized: true);
    }

    private async Task BindAsync(string token, Guid? chatId, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(this.SailorBaseUri!, "api/Integrations/chats/bind"))
        {
            Content = JsonContent.Create(new BindEmbeddedChatRequest(this.Options.SystemId, chatId)),
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await this._clients.CreateClient(HttpClientName).SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Network errors and timeouts become a retryable message only while the caller has not
            // cancelled; a cancellation the caller asked for propagates unchanged.
            throw new SailorSessionException("Could not reach Sailor. Try again shortly.", unauthorized: false, ex);
        }

        using (response)
        {
            // Both 401 and 403 set unauthorized; any other failure reports its numeric status, for
            // example "(500)".
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new SailorSessionException("Sailor did not accept your sign-in. Sign in again and retry.", unauthorized: true);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new SailorSessionException("You do not have access to Sailor. Ask an administrator for it.", unauthorized: true);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new SailorSessionException($"Sailor could not open your chat ({(int)response.StatusCode}).", unauthorized: false);
            }

            // A null body throws instead of clearing the binding, and on any throw in this method
            // the previous _binding stays in place.
            this._binding = await response.Content.ReadFromJsonAsync<EmbeddedChatBinding>(cancellationToken) ?? throw new SailorSessionException("Sailor returned no chat.", unauthorized: false);
        }

        // Runs after the response is disposed; the cache write is best-effort and cannot fail the
        // bind.
        await this.WriteLastChatAsync(this._binding.ChatId);
    }

    private static SailorEmbeddedSession Session(string token, EmbeddedChatBinding binding)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Falls back to five minutes from now when TokenClaims.Read gives no expiry.
        DateTimeOffset expires = TokenClaims.Read(token)?.Expires ?? now.AddMinutes(5);
        DateTimeOffset refreshAt = expires - RefreshMargin;
        // If the refresh time has already passed, for example a token expiring in 20 seconds gives
        // a refresh time 10 seconds ago, the session asks for a refresh 5 seconds from now
        // instead.
        return new SailorEmbeddedSession(
            token,
            expires,
            refreshAt > now ? refreshAt : now.AddSeconds(5),
            new EmbeddedChatBootstrap(binding.InstanceId, binding.ChatId));
    }

    private async Task<Guid?> ReadLastChatAsync()
    {
        try
        {
            string? raw = await this._js.InvokeAsync<string?>("localStorage.getItem", this.LastChatKey);
            // Quotes are trimmed so a JSON-encoded value also parses; a missing or malformed
            // value, or Guid.Empty, yields null.
            return Guid.TryParse(raw?.Trim('"'), out Guid chatId) && chatId != Guid.Empty ? chatId : null;
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or JSDisconnectedException)
        {
            // localStorage is only a cache - a missing or unreachable store never blocks the bind
            return null;
        }
    }

    private async Task WriteLastChatAsync(Guid chatId)
    {
        try
        {
            await this._js.InvokeVoidAsync("localStorage.setItem", this.LastChatKey, chatId.ToString());
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or JSDisconnectedException)
        {
            // Cache only - losing it just means the next open starts fresh.
        }
    }
}
