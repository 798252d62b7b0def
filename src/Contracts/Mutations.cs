namespace Sailor.AI.Integration.Contracts.Mutations;

using System.Text.Json;

/// <summary>A proposed mutation shown for review.</summary>
public sealed record MutationReviewV1(
    string Title,
    IReadOnlyList<MutationTargetV1> Targets,
    IReadOnlyList<MutationChangeV1> Changes,
    IReadOnlyList<string> Warnings);

/// <summary>A resource the mutation touches.</summary>
public sealed record MutationTargetV1(string DisplayLabel, string ResourceType, string ResourceId);

/// <summary>One value the mutation changes.</summary>
public sealed record MutationChangeV1(string Label, JsonElement? Before, JsonElement? After);

/// <summary>What executing a reviewed mutation did.</summary>
public sealed record MutationOutcomeV1(string Status, string? Summary, string? ErrorCode, IReadOnlyList<MutationOutcomeItemV1> Items);

/// <summary>The outcome for one resource.</summary>
public sealed record MutationOutcomeItemV1(string ResourceType, string ResourceId, string Status, string? Message, JsonElement? Readback);
