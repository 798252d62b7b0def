/*
 * Provides the shared setup for the panel tests. It has three parts: an in-process server app
 * started once per test collection, a harness that builds a host's services, binds a chat and
 * renders SailorChatPanel on it, and a TCP relay that can drop connections. OpenAsync binds before
 * rendering, so the panel starts on a chat id the server already knows, and it returns only after
 * the connection badge reads Live. Every wait in the harness uses one fifteen-second limit. The
 * relay sits between the panel and the server so a test can reset live sockets and refuse new
 * ones.
 */
namespace Sailor.AI.EmbeddedChat.Tests;

using System.Net;
using System.Net.Sockets;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using SailorChatHost;
using SailorServer;
using Stingray.UserManagement.Sso.Client;

/// <summary>The Sailor server stand-in, started in-process on a free loopback port.</summary>
public sealed class SailorServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system choose a free loopback port.
    /// </summary>
    private readonly WebApplication _app = SailorServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    /// <summary>
    /// Reads the first address the app listens on, so tests use it only after the collection
    /// fixture has started the app.
    /// </summary>
    public Uri BaseUri => new(_app.Urls.First());

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// xUnit gives every test class in this collection the same fixture instance and does not run those
/// classes in parallel with each other.
/// </summary>
[CollectionDefinition(nameof(SailorServerFixture))]
public sealed class SailorServerCollection : ICollectionFixture<SailorServerFixture>;

/// <summary>A host as the example builds it: the session from AddSailorEmbeddedChat, the panel on a bound chat.</summary>
public sealed class PanelHarness : IDisposable
{
    /// <summary>
    /// The limit for every WaitFor in the harness.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private PanelHarness(BunitContext context, ISailorSessionProvider sessions, Guid chatId, IRenderedComponent<SailorChatPanel> panel)
    {
        Context = context;
        Sessions = sessions;
        ChatId = chatId;
        Panel = panel;
    }

    public BunitContext Context { get; }

    public ISailorSessionProvider Sessions { get; }

    public Guid ChatId { get; }

    public IRenderedComponent<SailorChatPanel> Panel { get; }

    public static BunitContext CreateContext(Uri sailor, TimeSpan? tokenLifetime = null)
    {
        BunitContext context = new();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SailorIntegration:Enabled"] = "true",
            ["SailorIntegration:SailorBaseUrl"] = sailor.ToString(),
        }).Build();
        // No SystemId is configured here, unlike the client tests.
        context.Services.AddSailorEmbeddedChat(configuration, "tests");
        // The token lifetime defaults to ten minutes; a shorter one lets a test reach expiry.
        context.Services.AddSingleton<ISsoAccessTokenAccessor>(new UnsignedSsoTokenAccessor("ann", tokenLifetime ?? TimeSpan.FromMinutes(10)));
        context.Services.AddScoped<IEmbeddedFileTransfer, SailorFileTransfer>();
        return context;
    }

    /// <summary>Binds a chat (a new one unless <paramref name="chatId"/> is given) and renders the panel on it.</summary>
    public static async Task<PanelHarness> OpenAsync(
        SailorServerFixture server,
        Action<ComponentParameterCollectionBuilder<SailorChatPanel>>? parameters = null,
        Guid? chatId = null,
        TimeSpan? tokenLifetime = null,
        Func<SailorChatConfiguration, SailorChatConfiguration>? configure = null,
        Uri? sailor = null)
    {
        // A different sailor address, such as the relay's, changes only where the panel connects;
        // the fixture still runs the server.
        BunitContext context = CreateContext(sailor ?? server.BaseUri, tokenLifetime);
        ISailorSessionProvider sessions = context.Services.GetRequiredService<ISailorSessionProvider>();
        // A null chatId binds a new chat, while a given id reopens that chat.
        SailorEmbeddedSession session = await sessions.GetOrRefreshAsync(new EmbeddedSessionRequest(EmbeddedSessionRefreshReason.InitialBootstrap, chatId), CancellationToken.None);
        IRenderedComponent<SailorChatPanel> panel = context.Render<SailorChatPanel>(p =>
        {
            // configure transforms the session's own configuration, and the test's parameters are
            // applied last so they can override these defaults.
            p.Add(x => x.Configuration, configure?.Invoke(sessions.ChatConfiguration) ?? sessions.ChatConfiguration)
             .Add(x => x.SessionProvider, sessions)
             .Add(x => x.InitialChatId, session.Bootstrap.ChatId)
             .Add(x => x.FileTransfer, context.Services.GetRequiredService<IEmbeddedFileTransfer>());
            parameters?.Invoke(p);
        });
        // The chat is hydrated and its hub connected once the badge reads Live.
        panel.WaitForAssertion(() => panel.Find(".tl-conn-live"), Wait);
        // The chat id comes from the bind result, not the request, so it is set for new chats too.
        return new PanelHarness(context, sessions, session.Bootstrap.ChatId, panel);
    }

    public void WaitFor(Action assertion) => Panel.WaitForAssertion(assertion, Wait);

    public void WaitForText(string text) => WaitFor(() => Assert.Contains(text, Panel.Markup));

    /// <summary>Types into the composer and presses Send, once the composer takes input.</summary>
    public void Send(string text)
    {
        // The composer is disabled while a turn runs, so typing before it re-enables would be
        // lost.
        WaitFor(() => Assert.False(Panel.Find(".tl-composer-textarea").HasAttribute("disabled")));
        Panel.Find(".tl-composer-textarea").Input(text);
        Panel.Find(".tl-composer-send").Click();
    }

    /// <summary>Sends a message and waits for the turn to finish.</summary>
    public void SendAndWait(string text, string replyPart)
    {
        Send(text);
        WaitFor(() =>
        {
            Assert.Contains(replyPart, Panel.Markup);
            // IsBusy must also be false, because the reply text can appear in the markup while the
            // turn is still streaming.
            Assert.False(Panel.Instance.IsBusy);
        });
    }

    public void Dispose() => Context.Dispose();
}

/// <summary>A loopback TCP relay to the server whose connections a test can cut, as a network drop would.</summary>
public sealed class CuttableRelay : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> _open = [];

    public CuttableRelay(Uri target)
    {
        // The listener starts before the accept loop, so BaseUri has a port at once; the loop's
        // task is not awaited.
        _listener.Start();
        _ = RelayAsync(target);
    }

    public Uri BaseUri => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");

    /// <summary>Gets or sets a value indicating whether new connections go through; refused ones are reset.</summary>
    public bool Accepting { get; set; } = true;

    /// <summary>Resets every open connection.</summary>
    public void Cut()
    {
        // RelayAsync adds connections on another thread, so Cut takes the same lock.
        lock (_open)
        {
            // Closing with a zero timeout resets the socket instead of closing it gracefully.
            _open.ForEach(c => c.Client.Close(0));
            _open.Clear();
        }
    }

    public void Dispose()
    {
        // Stopping the listener ends new accepts, and Cut then resets what is still open.
        _listener.Stop();
        Cut();
    }

    private async Task RelayAsync(Uri target)
    {
        while (true)
        {
            TcpClient client = await _listener.AcceptTcpClientAsync();
            if (!Accepting)
            {
                // A refused client is reset at once and gets no upstream connection.
                client.Client.Close(0);
                continue;
            }

            TcpClient server = new();
            await server.ConnectAsync(target.Host, target.Port);
            lock (_open)
            {
                // Both ends are tracked, so Cut resets the client side and the server side.
                _open.AddRange([client, server]);
            }

            // One pump for each direction copies bytes until its source ends or fails.
            _ = PumpAsync(client, server);
            _ = PumpAsync(server, client);
        }
    }

    private static async Task PumpAsync(TcpClient from, TcpClient to)
    {
        try
        {
            await from.GetStream().CopyToAsync(to.GetStream());
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            // The other side was cut.
        }
        finally
        {
            // Whenever either direction ends, for any reason, the other side is reset, which then
            // ends the opposite pump.
            to.Client.Close(0);
        }
    }
}
