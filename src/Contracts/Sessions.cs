namespace Sailor.AI.EmbeddedChat.Contracts.Sessions;

/// <summary>The host's Sailor session: the chat it binds and the token it hands the panel.</summary>
public interface ISailorSessionProvider
{
    /// <summary>Gets a value indicating whether the assistant is enabled and configured.</summary>
    bool IsEnabled { get; }

    /// <summary>Gets the Sailor base URI, ending in a slash, or null when none is configured.</summary>
    Uri? SailorBaseUri { get; }

    /// <summary>Gets the configuration the panel needs.</summary>
    SailorChatConfiguration ChatConfiguration { get; }

    /// <summary>Gets the user name of the current binding, if any.</summary>
    string? ConnectedUsername { get; }

    /// <summary>Binds or resumes the user's chat and returns a session with a fresh token.</summary>
    ValueTask<SailorEmbeddedSession> GetOrRefreshAsync(EmbeddedSessionRequest request, CancellationToken cancellationToken);

    /// <summary>Binds a new chat for the user.</summary>
    ValueTask<SailorEmbeddedSession> StartNewChatAsync(CancellationToken cancellationToken = default);
}

/// <summary>What the panel needs to reach Sailor.</summary>
public sealed record SailorChatConfiguration(
    Uri ApiBaseUri,
    SailorChatExperienceMode ExperienceMode,
    string ChatApiPath,
    string HubPath,
    bool EnableAttachments,
    bool EnableReasoningToggle,
    TimeSpan? RequestTimeout);

/// <summary>How the chat presents itself.</summary>
public enum SailorChatExperienceMode { Auto }

/// <summary>A bound session: the token, its lifetime and the chat it is for.</summary>
public sealed record SailorEmbeddedSession(string AccessToken, DateTimeOffset ExpiresAt, DateTimeOffset RefreshAfter, EmbeddedChatBootstrap Bootstrap);

/// <summary>The chat a session was bound to.</summary>
public sealed record EmbeddedChatBootstrap(Guid InstanceId, Guid ChatId);

/// <summary>Why the panel asks for a session, and for which chat.</summary>
public sealed record EmbeddedSessionRequest(EmbeddedSessionRefreshReason Reason, Guid? RequestedChatId);

/// <summary>Why a session is asked for.</summary>
public enum EmbeddedSessionRefreshReason { InitialBootstrap, ExpiredToken }

/// <summary>Sailor's answer to a bind: the chat and the user it is bound for.</summary>
public sealed record EmbeddedChatBinding(Guid InstanceId, Guid ChatId, EmbeddedChatUser User);

/// <summary>The user a chat is bound for.</summary>
public sealed record EmbeddedChatUser(string Username);

/// <summary>Body of the bind request; a null chat id asks for a new chat.</summary>
public sealed record BindEmbeddedChatRequest(string SystemId, Guid? ChatId);

/// <summary>The host's bridge for uploading and downloading chat files.</summary>
public interface IEmbeddedFileTransfer
{
    /// <summary>Uploads a file the user attaches.</summary>
    Task<EmbeddedFileUpload> UploadAsync(string fileName, string contentType, long size, Stream content, CancellationToken cancellationToken);

    /// <summary>Downloads a file's bytes.</summary>
    Task<byte[]> DownloadAsync(string? fileId, string? path);

    /// <summary>Gets an image as base64 for preview, or null when there is none.</summary>
    Task<EmbeddedImagePreview?> GetImagePreviewAsync(string? fileId, string? path);
}

/// <summary>An uploaded file.</summary>
public sealed record EmbeddedFileUpload(string FileId);

/// <summary>An image ready to show inline.</summary>
public sealed record EmbeddedImagePreview(string ImageBase64, string? MimeType);

/// <summary>The host's surface for messages to the user.</summary>
public interface IUserNotificationSink
{
    /// <summary>Shows an error message.</summary>
    Task ErrorAsync(string message);
}
