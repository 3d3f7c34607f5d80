/*
 * Holds the download link and suggested filename returned for one asset and download format.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Asset;

internal class AssetDownloadUrl
{
	[JsonPropertyName("url")]
	public string Url { get; set; }

	[JsonPropertyName("filename")] // suggested filename, i.e. this is useful for streams
	public string Filename { get; set; }
}
