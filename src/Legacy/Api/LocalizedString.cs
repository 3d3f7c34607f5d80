/*
 * Maps a locale/value pair from JSON. GetDescription returns the value of the first entry whose
 * locale exactly equals the requested one (en by default), or null when the array is null or
 * nothing matches.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Legacy.Api;

[DebuggerDisplay("{Language}: {Value}")]
internal class LocalizedString
{
    [JsonPropertyName("locale")]
    public string Language { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; }
}

internal static class LocalizedStringExtensions
{
    public static string GetDescription(this LocalizedString[] localizedStrings, string locale = "en")
    {
        if (localizedStrings == null)
            return null;

        return localizedStrings?.FirstOrDefault(x => x.Language == locale)?.Value;
    }
}
