namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Why the Sailor session could not be opened. <see cref="Unauthorized"/> tells whether
/// sign-in should be retried.
/// </summary>
public sealed class SailorSessionException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="SailorSessionException"/> class.</summary>
    /// <param name="message">The message.</param>
    /// <param name="unauthorized">A value indicating whether sign-in should be retried.</param>
    /// <param name="inner">The inner exception.</param>
    public SailorSessionException(string message, bool unauthorized, Exception? inner = null)
        : base(message, inner) => this.Unauthorized = unauthorized;

    /// <summary>Gets a value indicating whether sign-in should be retried.</summary>
    public bool Unauthorized { get; }
}
