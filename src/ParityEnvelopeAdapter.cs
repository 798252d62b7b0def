/*
 * Wraps wire events in envelopes, using a per-instance counter for the sequence and causation id.
 * The event id hashes the event type, the raw payload JSON and that sequence, so the same input at
 * the same ordinal yields the same id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sailor.AI.EmbeddedChat.Contracts.Events;

namespace Sailor.AI.EmbeddedChat;

/// <summary>Parity-fixture envelope adapter with deterministic synthetic event ids.</summary>
public sealed class ParityEnvelopeAdapter
{
    private long _sequence;

    /// <summary>
    /// After a reset, the next Wrap produces sequence 1 again, so a replayed fixture repeats its
    /// ids.
    /// </summary>
    public void Reset() => Interlocked.Exchange(ref _sequence, 0);

    public TurnLoopEventEnvelope Wrap(Guid chatId, TurnLoopWireEvent wire)
    {
        // The atomic increment keeps sequences distinct under concurrent calls; the first call
        // yields 1.
        long sequence = Interlocked.Increment(ref _sequence);
        return new TurnLoopEventEnvelope(
            SchemaVersion: "1.0",
            EventId: SyntheticEventId(wire.EventType, wire.Payload, sequence),
            ChatId: chatId,
            Sequence: sequence,
            CreatedAt: DateTimeOffset.UtcNow,
            EventType: wire.EventType,
            TurnId: null,
            CausationId: sequence.ToString(),
            Payload: wire.Payload);
    }

    internal static Guid SyntheticEventId(string eventType, JsonElement payload, long ordinal)
    {
        string raw;
        // An unset JsonElement throws here, so its raw text is hashed as empty.
        try { raw = payload.GetRawText(); }
        catch { raw = string.Empty; }
        byte[] seed = Encoding.UTF8.GetBytes($"{eventType}\n{raw}\n{ordinal}");
        byte[] hash = SHA256.HashData(seed);
        // The Guid takes only the first 16 of the 32 hash bytes.
        return new Guid(hash.AsSpan(0, 16));
    }
}

/// <summary>Wire-shaped event mirror matching parity fixture JSON.</summary>
public sealed class TurnLoopWireEvent
{
    [System.Text.Json.Serialization.JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("payload")]
    public JsonElement Payload { get; set; }
}
