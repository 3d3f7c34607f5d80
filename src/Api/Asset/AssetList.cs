/*
 * One page of search results: the total count across all pages, whether more pages follow, and
 * this page's assets.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Asset;

internal class AssetList
{
    [JsonPropertyName("totalElements")]
    public int Count { get; set; }

    [JsonPropertyName("hasNext")]
    public bool HasNext { get; set; }

    [JsonPropertyName("content")]
    public Asset[] Assets { get; set; }
}
