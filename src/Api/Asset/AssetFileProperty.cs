/*
 * One named entry from an asset's file property list, with localized labels and a value of varying
 * JSON type.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Asset;

internal class AssetFileProperty
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("labels")]
    public Dictionary<string, string> Labels { get; set; }

    /// <summary>
    /// Kept as a raw JsonElement because the value type differs per property; Asset reads width and
    /// height from it with GetInt32.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement Value { get; set; }
    /// <summary>
    /// May contain "LABEL_MAP".
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }
}
