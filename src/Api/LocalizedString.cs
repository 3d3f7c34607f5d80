/*
 * Holds a name in English and German. Default returns the English text, and ToString shows N/A
 * when it is missing.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api;

[DebuggerDisplay("{Default}")]
internal class LocalizedString
{
    [JsonIgnore]
    public string? Default => English;
        
    [JsonPropertyName("en")]
    public string? English { get; set; }

    [JsonPropertyName("de")]
    public string? German { get; set; }

    public override string ToString()
    {
        return Default ?? "N/A";
    }
}
