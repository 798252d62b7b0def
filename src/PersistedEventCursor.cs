using Sailor.AI.EmbeddedChat.Contracts.Chat;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Tracks the highest persisted event sequence seen so far, so replayed or
/// stale events are not applied twice.
/// </summary>
internal sealed class PersistedEventCursor
{
    public long LastSequence { get; private set; }

    public void Reset(IEnumerable<ChatEventDto> events)
    {
        // An empty list sets the cursor to zero, so any positive sequence is accepted next.
        LastSequence = events.Select(item => item.Sequence).DefaultIfEmpty().Max();
    }

    /// <summary>
    /// Events without a sequence are always accepted; sequenced events are
    /// accepted only when positive and newer than the last accepted one.
    /// </summary>
    public bool TryAccept(long? sequence)
    {
        if (sequence is not { } value) return true;
        if (value <= 0) return false;
        // Equal counts as stale: after 5, a replayed 5 is dropped.
        if (value <= LastSequence) return false;

        LastSequence = value;
        return true;
    }
}
