namespace Sailor.AI.EmbeddedChat.Localization;

/// <summary>
/// Runtime text used by the mutation-review card, resolved for the current UI culture.
/// Falls back to the key when no resource is found.
/// </summary>
internal static class MutationReviewText
{
    private static readonly System.Resources.ResourceManager Resources = new(typeof(MutationReviewText));

    /// <summary>
    /// GetString returns null when no resource exists in the culture fallback chain. The key is
    /// shown then, so the label is never blank.
    /// </summary>
    internal static string Get(string key)
        => Resources.GetString(key, System.Globalization.CultureInfo.CurrentUICulture)
           ?? key;
}
