// Stand-in for the Sailor server: its routes, its token check and its hub.
namespace SailorServer;

using Microsoft.AspNetCore.SignalR;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Response;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;
using Stingray.UserManagement.Sso.Client;

/// <summary>Builds the stand-in server.</summary>
public static class SailorServerApp
{
    /// <summary>Builds the app; <c>--urls</c> sets where it listens.</summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<ChatStore>();
        WebApplication app = builder.Build();

        // Every route needs a token the sign-in client can read and that has not expired. The hub's
        // transports send it as access_token.
        app.Use(async (context, next) =>
        {
            string header = context.Request.Headers.Authorization.ToString();
            string? token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : context.Request.Query["access_token"].ToString();
            if (TokenClaims.Read(token) is not { } claims || claims.Expires <= DateTimeOffset.UtcNow)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            context.Items["user"] = claims.Username ?? string.Empty;
            await next();
        });

        app.MapHub<NotificationHub>("/notificationhub");

        app.MapPost("/api/Integrations/chats/bind", (BindEmbeddedChatRequest request, HttpContext context, ChatStore store) =>
            store.Bind((string)context.Items["user"]!, request.ChatId));

        RouteGroupBuilder chat = app.MapGroup("/api/Chats/{id:guid}");
        chat.MapGet("", (Guid id, ChatStore store) => store.Find(id) is { } c ? Results.Ok(c.Details()) : Results.NotFound());
        chat.MapGet("/events", (Guid id, int? limit, long? afterSequence, ChatStore store) =>
            store.Find(id) is { } c ? Results.Ok(c.EventsPage(limit ?? 500, afterSequence)) : Results.NotFound());
        chat.MapPost("/messages", (Guid id, SendMessageRequestDto request, ChatStore store) => store.Send(id, request));
        chat.MapPost("/title", (Guid id, RenameChatRequestDto request, ChatStore store) => store.Update(id, c => c.Title = request.Title));
        chat.MapPost("/show-reasoning", (Guid id, SetShowReasoningRequestDto request, ChatStore store) => store.Update(id, c => c.ShowReasoning = request.ShowReasoning));
        chat.MapPost("/archive", (Guid id, ChatStore store) => store.Update(id, c => c.Status = ChatStatus.Archived));
        chat.MapPost("/restore", (Guid id, ChatStore store) => store.Update(id, c => c.Status = ChatStatus.Active));
        chat.MapPost("/cancel", (Guid id, ChatStore store) => store.Find(id)?.Cancel() == true ? Results.NoContent() : Results.NotFound());
        chat.MapPost("/mutations/{operationId:guid}/decision", async (Guid id, Guid operationId, MutationDecisionRequestDto request, ChatStore store) =>
            store.Find(id) is { } c && await c.DecideAsync(operationId, request.Decision) is { } resolution ? Results.Ok(resolution) : Results.NotFound());
        chat.MapPost("/forms/{toolUseId}/submit", (Guid id, string toolUseId, SubmitFormRequestDto request, ChatStore store) =>
            store.Find(id)?.AnswerForm(toolUseId, request.FormData) == true ? Results.Ok(new FormSubmissionResponseDto()) : Results.NotFound());
        chat.MapPost("/forms/{toolUseId}/cancel", (Guid id, string toolUseId, ChatStore store) =>
            store.Find(id)?.AnswerForm(toolUseId, null) == true ? Results.Ok(new FormSubmissionResponseDto()) : Results.NotFound());

        app.MapPost("/api/Files", async (HttpRequest request, string name, string? contentType, ChatStore store) =>
        {
            using MemoryStream body = new();
            await request.Body.CopyToAsync(body);
            return new EmbeddedFileUpload(store.SaveFile(name, contentType ?? "application/octet-stream", body.ToArray()));
        });
        app.MapGet("/api/Files/{fileId}", (string fileId, ChatStore store) =>
            store.File(fileId) is { } file ? Results.File(file.Content, file.ContentType, file.Name) : Results.NotFound());
        return app;
    }
}

/// <summary>The hub a panel listens on; each connection joins its chat's group.</summary>
public sealed class NotificationHub : Hub
{
    /// <inheritdoc/>
    public override async Task OnConnectedAsync()
    {
        string? chatId = Context.GetHttpContext()?.Request.Query["identifier"];
        if (!string.IsNullOrEmpty(chatId))
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, chatId);
        }

        await base.OnConnectedAsync();
    }
}
