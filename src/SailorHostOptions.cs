namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// Configuration for an embedding product. Bind the SailorIntegration section.
/// </summary>
public sealed class SailorHostOptions
{
    /// <summary>The configuration section name.</summary>
    public const string Section = "SailorIntegration";

    /// <summary>Gets or sets a value indicating whether the assistant is enabled.</summary>
    public bool Enabled { get; set; }

    /// <summary>Gets or sets the Sailor instance base URL.</summary>
    public string? SailorBaseUrl { get; set; }

    /// <summary>Gets or sets the embedding product's assistant system id.</summary>
    public string SystemId { get; set; } = string.Empty;
}
