namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// v0.4 per-slot progress snapshot. The framework folds tool progress notifications
/// (<c>sailor.on_progress</c>) into the most recent slot's snapshot; the renderer draws
/// a <c>&lt;progress&gt;</c> bar (determinate when <see cref="Total"/> is non-null,
/// indeterminate when null) plus the optional <see cref="Message"/>.
/// </summary>
public sealed record ToolProgressSnapshot(double Progress, double? Total, string Message);
