namespace Sailor.AI.EmbeddedChat.Contracts.Artifacts;

/// <summary>Describes an artifact that a source-native renderer can show.</summary>
public sealed record NativeArtifactDescriptor(string DescriptorId, string Kind, string Title);

/// <summary>Payload of <c>NativeArtifactAvailableEvent</c>: a tool made a native artifact.</summary>
public sealed record NativeArtifactAvailableEvent(string ToolUseId, NativeArtifactDescriptor Descriptor);
