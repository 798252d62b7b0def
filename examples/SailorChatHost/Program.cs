// The example host: a Blazor web app that signs a user in through the sign-in stand-in and shows
// the Sailor chat panel against the Sailor server stand-in.
using Microsoft.Extensions.FileProviders;
using Sailor.AI.EmbeddedChat;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using SailorChatHost;
using SailorChatHost.Components;
using Stingray.UserManagement.Sso.Client;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
// The example runs from its build output, where the library's and the framework's assets are
// served only with static web assets on.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSailorEmbeddedChat(builder.Configuration, "sailor-chat-host");
builder.Services.AddSingleton<ISsoAccessTokenAccessor>(new UnsignedSsoTokenAccessor(
    builder.Configuration["SignIn:Username"],
    TimeSpan.FromMinutes(builder.Configuration.GetValue("SignIn:TokenLifetimeMinutes", 10))));
builder.Services.AddScoped<IEmbeddedFileTransfer, SailorFileTransfer>();

WebApplication app = builder.Build();
// ApexCharts, Bootstrap and its icons come from npm (examples/start installs them) and are served
// beside the app.
string packages = Path.Combine(app.Environment.ContentRootPath, "node_modules");
if (Directory.Exists(packages))
{
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(packages), RequestPath = "/lib" });
}

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
