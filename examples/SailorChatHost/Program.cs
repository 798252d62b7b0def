// The example host: a Blazor web app that signs a user in through the sign-in stand-in and shows
// the Sailor chat panel against the Sailor server stand-in.
using Microsoft.Extensions.FileProviders;
using Sailor.AI.EmbeddedChat;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using SailorChatHost;
using SailorChatHost.Components;
using Stingray.UserManagement.Sso.Client;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSailorEmbeddedChat(builder.Configuration, "sailor-chat-host");
builder.Services.AddSingleton<ISsoAccessTokenAccessor>(new UnsignedSsoTokenAccessor(
    builder.Configuration["SignIn:Username"],
    TimeSpan.FromMinutes(builder.Configuration.GetValue("SignIn:TokenLifetimeMinutes", 10))));
builder.Services.AddScoped<IEmbeddedFileTransfer, SailorFileTransfer>();

WebApplication app = builder.Build();
// ApexCharts comes from npm (examples/start installs it) and is served beside the app.
string apexCharts = Path.Combine(app.Environment.ContentRootPath, "node_modules", "apexcharts", "dist");
if (Directory.Exists(apexCharts))
{
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(apexCharts), RequestPath = "/lib/apexcharts" });
}

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
