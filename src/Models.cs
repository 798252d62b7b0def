namespace Sailor.AI.EmbeddedChat;

/// <summary>Right pane tabs.</summary>
public enum RightPaneTab { None, Diagnostics, Files, Memory, Recordings }

/// <summary>Severity for retrieval diagnostics.</summary>
public enum DiagnosticSeverity { Info, Warning, Error }

/// <summary>Tool invocation state for the chat feed.</summary>
public enum ToolUseStatus { Running, Done, Error }

/// <summary>Connection status that the component surfaces to the UI.</summary>
public enum ChatConnectionStatus { Connecting, Live, Reconnecting, Disconnected }

/// <summary>Kind of an embedded-chat mutation occurrence.</summary>
public enum EmbeddedChatMutationKind { Renamed, Archived, Restored }
