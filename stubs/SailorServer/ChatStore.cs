// Stand-in for the Sailor server: the chats and files it keeps in memory.
namespace SailorServer;

using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Sailor.AI.EmbeddedChat.Contracts.Chat;
using Sailor.AI.EmbeddedChat.Contracts.Events;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;

/// <summary>A stored file: an upload or a file a tool made.</summary>
public sealed record StoredFile(string Name, string ContentType, byte[] Content);

/// <summary>Every chat and file, and the hub they publish through.</summary>
public sealed class ChatStore(IHubContext<NotificationHub> hub)
{
    private readonly ConcurrentDictionary<Guid, ServerChat> _chats = new();
    private readonly ConcurrentDictionary<string, StoredFile> _files = new();
    private readonly Guid _instanceId = Guid.NewGuid();

    /// <summary>Binds the user's chat: the requested one when it is theirs, else a new one.</summary>
    public EmbeddedChatBinding Bind(string user, Guid? chatId)
    {
        if (chatId is not { } id || !_chats.TryGetValue(id, out ServerChat? chat) || chat.User != user)
        {
            chat = new ServerChat(Guid.NewGuid(), user, this);
            _chats[chat.Id] = chat;
        }

        return new EmbeddedChatBinding(_instanceId, chat.Id, new EmbeddedChatUser(user));
    }

    /// <summary>The chat, or null when unknown.</summary>
    public ServerChat? Find(Guid id) => _chats.GetValueOrDefault(id);

    /// <summary>Changes a chat's settings.</summary>
    public IResult Update(Guid id, Action<ServerChat> change)
    {
        if (Find(id) is not { } chat)
        {
            return Results.NotFound();
        }

        lock (chat.Gate)
        {
            change(chat);
        }

        return Results.NoContent();
    }

    /// <summary>Sends a message to a chat.</summary>
    public IResult Send(Guid id, SendMessageRequestDto request) => Find(id) is { } chat ? chat.Send(request) : Results.NotFound();

    /// <summary>Stores a file and returns its id.</summary>
    public string SaveFile(string name, string contentType, byte[] content)
    {
        string id = Guid.NewGuid().ToString("N");
        _files[id] = new StoredFile(name, contentType, content);
        return id;
    }

    /// <summary>The file, or null when unknown.</summary>
    public StoredFile? File(string id) => _files.GetValueOrDefault(id);

    /// <summary>Sends an event to the panels that listen on the chat.</summary>
    internal Task PublishAsync(TurnLoopEventEnvelope envelope) =>
        hub.Clients.Group(envelope.ChatId.ToString()).SendAsync("ReceiveTurnLoopEvent", envelope);
}
