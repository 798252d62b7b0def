namespace Sailor.AI.EmbeddedChat;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Stingray.UserManagement.Sso.Client;

/// <summary>Registers the embedded site's Sailor session.</summary>
public static class SailorHostServiceCollectionExtensions
{
    /// <summary>
    /// Registers the embedded Sailor session. <paramref name="systemId"/> is the product's
    /// assistant system id, used when the configuration gives none.
    /// </summary>
    /// <param name="services">The services.</param>
    /// <param name="configuration">Configuration carrying the SailorIntegration section.</param>
    /// <param name="systemId">The embedding product's assistant system id.</param>
    public static IServiceCollection AddSailorEmbeddedChat(this IServiceCollection services, IConfiguration configuration, string systemId)
    {
        // A configured SystemId wins and is trimmed, and the argument is used only when it is
        // blank. The localStorage key is derived from this value.
        services.AddOptions<SailorHostOptions>()
            .Bind(configuration.GetSection(SailorHostOptions.Section))
            .PostConfigure(o => o.SystemId = string.IsNullOrWhiteSpace(o.SystemId) ? systemId : o.SystemId.Trim());

        // Bind calls time out after 30 seconds, and BindAsync turns that timeout into the
        // retryable error.
        services
            .AddHttpClient(SailorHostSession.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(30));

        // The constructor is internal and takes the token as a delegate, so the container gets a
        // factory that hands it the sign-in client's token accessor.
        services.AddScoped(provider => new SailorHostSession(
            provider.GetRequiredService<ISsoAccessTokenAccessor>().GetAccessTokenAsync,
            provider.GetRequiredService<IHttpClientFactory>(),
            provider.GetRequiredService<IJSRuntime>(),
            provider.GetRequiredService<IOptions<SailorHostOptions>>()));
        // The interface resolves the same scoped instance, so both share one binding and one gate.
        services.AddScoped<ISailorSessionProvider>(provider => provider.GetRequiredService<SailorHostSession>());
        return services;
    }
}
