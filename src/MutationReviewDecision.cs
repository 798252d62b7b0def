using System;

namespace Sailor.AI.EmbeddedChat;

/// <summary>Local mutation review Approve/Decline result.</summary>
public sealed record MutationReviewDecision(Guid OperationId, string Decision);
