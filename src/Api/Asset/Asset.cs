/*
 * An asset as deserialized from the library's JSON, holding its current version and its file
 * properties. ToImageProviderAsset maps it into the provider-neutral image model.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

using AdaptiveImages.Providers;

namespace AdaptiveImages.Celum.Api.Asset;

[System.Diagnostics.DebuggerDisplay("{Name}")]
internal class Asset
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("currentVersion")]
    public AssetVersion Version { get; set; }

    [JsonPropertyName("fileProperties")]
    public AssetFileProperty[] FileProperties { get; set; }
    // KeyValuePairs from the API. This is useful for getting the
    // width, height, etc, so we don't have to obtain the binary
    // first.

    /// <summary>
    /// Convert the AssetService Model into the generic Image Provider Model.
    /// </summary>
    public IImageProviderAsset ToImageProviderAsset(IImageProvider provider)
    {
        // Width and height come from the first file property whose name matches
        // case-insensitively, read with GetInt32, which throws if the value is not an Int32 JSON
        // number. A missing property gives 0, and a null version gives null name fields and a size
        // of 0.
        return new CelumImageProviderAsset()
        {
            Id = Id.ToString(),
            Provider = provider.Name,
            Name = Name,
            Filename = Version?.Filename,
            FileExtension = Version?.FileExtension,
            Filesize = Version?.Filesize ?? 0,
            Thumbnail = Version?.Urls?.Thumbnail,
            Width = FileProperties?.FirstOrDefault(x => x.Name?.Equals("width", StringComparison.InvariantCultureIgnoreCase) ?? false)?.Value.GetInt32() ?? 0,
            Height = FileProperties?.FirstOrDefault(x => x.Name?.Equals("height", StringComparison.InvariantCultureIgnoreCase) ?? false)?.Value.GetInt32() ?? 0
        };
    }
}
