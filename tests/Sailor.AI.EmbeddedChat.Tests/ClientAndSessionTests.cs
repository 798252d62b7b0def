/*
 * Tests the embedded chat client directly over a recording HTTP handler, and tests the host
 * session through a bUnit context. That context's services come from AddSailorEmbeddedChat, with
 * the recording handler set as the primary handler of the session's named client. The client test
 * reassigns captured locals between calls, so one handler answers with changing statuses and
 * tokens while its request log keeps growing. The session tests read the request bodies the
 * handler records to see which system id and chat id each bind sent. The last two tests cover the
 * parity envelope adapter's sequencing and the extension registry's lookup.
 */
namespace Sailor.AI.EmbeddedChat.Tests;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sailor.AI.EmbeddedChat.Contracts.Events;
using Sailor.AI.EmbeddedChat.Contracts.Extensions;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Stingray.UserManagement.Sso.Client;

/// <summary>The chat client's routes and statuses, the host session's bind rules, and the extension points.</summary>
public sealed class ClientAndSessionTests
{
    private static readonly Uri Sailor = new("http://sailor.test/");

    [Fact]
    public async Task TheClientBuildsItsRoutesSendsTheTokenAndMapsStatuses()
    {
        // The response lambda and the token callback capture status and token, so reassigning them
        // later changes the next response and the next header without rebuilding the client.
        HttpStatusCode status = HttpStatusCode.NotFound;
        string token = "tok";
        FakeHandler handler = new(_ => new HttpResponseMessage(status));
        // The base address and the route prefix both end in a slash, so relative resolution
        // appends to them instead of replacing the last segment; the expected URIs below start
        // with v1/api/Chats/.
        EmbeddedChatClient client = new(new HttpClient(handler) { BaseAddress = new Uri(Sailor, "v1/") }, "api/Chats/", _ => ValueTask.FromResult(token));
        Guid id = Guid.NewGuid();

        // With every answer a 404, a get yields null, the event list is empty and cancel reports
        // true.
        Assert.Null(await client.GetAsync(id));
        Assert.Empty(await client.GetEventsAsync(id, afterSequence: 7, limit: 50));
        Assert.True(await client.CancelTurnAsync(id));
        // The events route puts limit before afterSequence in the query string.
        Assert.Equal(
            [$"http://sailor.test/v1/api/Chats/{id}", $"http://sailor.test/v1/api/Chats/{id}/events?limit=50&afterSequence=7", $"http://sailor.test/v1/api/Chats/{id}/cancel"],
            handler.Requests.Select(r => r.RequestUri!.ToString()));
        Assert.All(handler.Requests, r => Assert.Equal("Bearer tok", r.Headers.Authorization!.ToString()));

        status = HttpStatusCode.OK;
        // A 200 on cancel yields false, so the earlier true came from the 404 and not from
        // success.
        Assert.False(await client.CancelTurnAsync(id));
        status = HttpStatusCode.NoContent;
        // A 204 on a mutation decision yields null.
        Assert.Null(await client.DecideMutationAsync(id, Guid.NewGuid(), "approve"));
        status = HttpStatusCode.Unauthorized;
        token = " ";
        // A 401 surfaces as an HttpRequestException that carries the status code. Because the
        // token is only whitespace, that request has no Authorization header at all.
        HttpRequestException refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.RenameAsync(id, "x"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Null(handler.Requests[^1].Headers.Authorization);
    }

    [Fact]
    public async Task TheSessionResumesTheStoredChatAndANewChatSkipsIt()
    {
        // stored is what local storage holds; bound is the chat id the server returns from every
        // bind.
        Guid stored = Guid.NewGuid(), bound = Guid.NewGuid();
        List<JsonElement> binds = [];
        FakeHandler handler = new(request =>
        {
            // The handler delegate is synchronous, so it reads each bind's JSON body with Result.
            binds.Add(request.Content!.ReadFromJsonAsync<JsonElement>().Result);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new EmbeddedChatBinding(Guid.NewGuid(), bound, new EmbeddedChatUser("ann"))) };
        });
        using BunitContext context = Host(handler, new UnsignedSsoTokenAccessor("ann", TimeSpan.FromMinutes(10)), " crm ");
        // The stored value is a JSON string, hence the quotes around the guid. The key uses the
        // system id after trimming.
        context.JSInterop.Setup<string?>("localStorage.getItem", "sailor.crm.lastChatId").SetResult($"\"{stored}\"");
        ISailorSessionProvider sessions = context.Services.GetRequiredService<ISailorSessionProvider>();
        // The provider interface and the concrete session resolve to the same instance.
        Assert.Same(context.Services.GetRequiredService<SailorHostSession>(), sessions);

        SailorEmbeddedSession session = await sessions.GetOrRefreshAsync(new EmbeddedSessionRequest(EmbeddedSessionRefreshReason.InitialBootstrap, null), CancellationToken.None);
        // The handler records every request, and only two binds appear below, so this refresh
        // sends none while the first session is still valid.
        await sessions.GetOrRefreshAsync(new EmbeddedSessionRequest(EmbeddedSessionRefreshReason.ExpiredToken, bound), CancellationToken.None);
        await sessions.StartNewChatAsync();

        Assert.Equal(bound, session.Bootstrap.ChatId);
        Assert.Equal("ann", TokenClaims.Read(session.AccessToken)!.Username);
        Assert.Equal("ann", sessions.ConnectedUsername);
        // The padded system id " crm " goes out trimmed on both binds.
        Assert.Equal(["crm", "crm"], binds.Select(b => b.GetProperty("systemId").GetString()));
        // The first bind resumes the stored chat, and StartNewChatAsync binds with a null chat id.
        Assert.Equal([stored.ToString(), null], binds.Select(b => b.GetProperty("chatId").GetString()));
        // Local storage is written twice over the three calls.
        context.JSInterop.VerifyInvoke("localStorage.setItem", 2);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, true, "did not accept your sign-in")]
    [InlineData(HttpStatusCode.Forbidden, true, "do not have access")]
    [InlineData(HttpStatusCode.InternalServerError, false, "(500)")]
    [InlineData(HttpStatusCode.BadGateway, false, "Could not reach Sailor")]
    public async Task BindFailuresBecomeSessionErrors(HttpStatusCode status, bool unauthorized, string message)
    {
        // BadGateway stands for an unreachable server: the handler throws instead of answering.
        // Status 401 and 403 set Unauthorized; the 500 and the throw do not.
        FakeHandler handler = new(_ => status == HttpStatusCode.BadGateway ? throw new HttpRequestException("down") : new HttpResponseMessage(status));
        using BunitContext context = Host(handler, new UnsignedSsoTokenAccessor("ann", TimeSpan.FromMinutes(10)));
        // StartNewChatAsync returns a ValueTask, and AsTask adapts it to the Func of Task that
        // ThrowsAsync takes.
        SailorSessionException error = await Assert.ThrowsAsync<SailorSessionException>(() => context.Services.GetRequiredService<ISailorSessionProvider>().StartNewChatAsync().AsTask());
        Assert.Equal(unauthorized, error.Unauthorized);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task NoTokenOrNoSetupFailsBeforeAnyBind()
    {
        // Any request would first be logged and then fail, so the empty log checked at the end
        // proves no bind was attempted.
        FakeHandler handler = new(_ => throw new InvalidOperationException("no request expected"));
        // Each case builds its own context but shares one handler, so the log covers all three
        // cases.
        async Task<SailorSessionException> Fails(ISsoAccessTokenAccessor accessor, bool enabled = true)
        {
            using BunitContext context = Host(handler, accessor, enabled: enabled);
            return await Assert.ThrowsAsync<SailorSessionException>(() => context.Services.GetRequiredService<ISailorSessionProvider>().StartNewChatAsync().AsTask());
        }

        SailorSessionException notYet = await Fails(new UnsignedSsoTokenAccessor(null, TimeSpan.FromMinutes(1)));
        SailorSessionException blank = await Fails(new BlankAccessor());
        SailorSessionException disabled = await Fails(new UnsignedSsoTokenAccessor("ann", TimeSpan.FromMinutes(1)), enabled: false);
        // A missing username is not an authorization failure, but a whitespace-only token is; a
        // disabled integration fails without marking it.
        Assert.Equal((false, true, false), (notYet.Unauthorized, blank.Unauthorized, disabled.Unauthorized));
        Assert.Contains("not available yet", notYet.Message);
        Assert.Contains("not enabled", disabled.Message);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void ParityEnvelopesAreDeterministicAfterAReset()
    {
        ParityEnvelopeAdapter adapter = new();
        Guid chat = Guid.NewGuid();
        TurnLoopWireEvent wire = JsonSerializer.Deserialize<TurnLoopWireEvent>("""{"eventType":"TextDeltaEvent","payload":{"text":"hi"}}""")!;
        TurnLoopEventEnvelope first = adapter.Wrap(chat, wire);
        TurnLoopEventEnvelope second = adapter.Wrap(chat, wire);
        adapter.Reset();
        TurnLoopEventEnvelope again = adapter.Wrap(chat, wire);

        // Sequences start at 1 and Reset sets them back. The third envelope then gets the same
        // EventId as the first, so the id follows from the chat, the event and the sequence, not
        // from a fresh random value.
        Assert.Equal((1L, 2L, 1L), (first.Sequence, second.Sequence, again.Sequence));
        Assert.NotEqual(first.EventId, second.EventId);
        Assert.Equal(first.EventId, again.EventId);
        Assert.Equal(("TextDeltaEvent", "hi"), (again.EventType, again.Payload.GetProperty("text").GetString()));
    }

    [Fact]
    public void ExtensionHandlersResolveByExactTypeAndTheLastRegistrationWins()
    {
        ChatEventExtensionRegistry registry = new();
        Handler first = new(), second = new();
        registry.Register("CustomEvent", first);
        registry.Register("CustomEvent", second);
        Assert.Same(second, registry.Resolve("CustomEvent"));
        // Lookup is exact and case-sensitive, and a second registration under one type replaces
        // the first.
        Assert.Null(registry.Resolve("customevent"));
    }

    private static BunitContext Host(FakeHandler handler, ISsoAccessTokenAccessor accessor, string systemId = "", bool enabled = true)
    {
        BunitContext context = new();
        // Loose mode lets unplanned JS calls, such as the local storage calls, succeed with
        // default results.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SailorIntegration:Enabled"] = enabled.ToString(),
            ["SailorIntegration:SailorBaseUrl"] = "http://sailor.test",
            ["SailorIntegration:SystemId"] = systemId,
        }).Build();
        context.Services.AddSailorEmbeddedChat(configuration, "fallback");
        // This registration comes after AddSailorEmbeddedChat, and for a single service the
        // container resolves the last registration.
        context.Services.AddSingleton(accessor);
        // Sends the session's named client through the recording handler instead of the network.
        context.Services.AddHttpClient(SailorHostSession.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => handler);
        return context;
    }

    /// <summary>
    /// Logs each request before calling respond, so a respond that throws still leaves a record.
    /// </summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(respond(request));
        }
    }

    private sealed class BlankAccessor : ISsoAccessTokenAccessor
    {
        /// <summary>
        /// Returns a whitespace-only token, which the session treats as present but unusable.
        /// </summary>
        public ValueTask<string?> GetAccessTokenAsync() => ValueTask.FromResult<string?>(" ");
    }

    /// <summary>
    /// An empty handler, used only to compare references.
    /// </summary>
    private sealed class Handler : IChatEventExtensionHandler;
}
