/*
 * Immutable record holding a chat id, mutation kind and optional title.
 */
namespace Sailor.AI.EmbeddedChat;

public sealed record EmbeddedChatMutation(
    Guid ChatId,
    EmbeddedChatMutationKind Kind,
    string? Title = null);
