/*
 * The current file version of an asset: name, byte size, file name and extension, and preview
 * links keyed by size.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Asset;

internal class AssetVersion
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("filesize")]
    public long Filesize { get; set; }

    [JsonPropertyName("filename")]
    public string Filename { get; set; }

    [JsonPropertyName("fileExtension")]
    public string FileExtension { get; set; }

    [JsonPropertyName("previewUrls")]
    public PreviewUrls Urls { get; set; }
}

internal class PreviewUrls
{
    /// <summary>
    /// Each preview URL defaults to an empty string, so a key missing from the JSON leaves ""
    /// rather than null; Asset copies Thumbnail into the image model.
    /// </summary>
    [JsonPropertyName("THUMB")]
    public string Thumbnail { get; set; } = "";

    [JsonPropertyName("LARGE")]
    public string Large { get; set; } = "";

    [JsonPropertyName("PREVIEW")]
    public string Preview { get; set; } = "";
}
