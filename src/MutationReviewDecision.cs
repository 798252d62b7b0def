using System;

namespace Sailor.AI.EmbeddedChat;

/// <summary>Local mutation review Approve/Decline result (DLETTERS-160b ack slice).</summary>
public sealed record MutationReviewDecision(Guid OperationId, string Decision);
