/*
 * Holds one page of collections; Count maps to the total element count, and HasNext tells whether
 * more pages follow.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Collection;

internal class CollectionList
{
    [JsonPropertyName("totalElements")]
    public int Count { get; set; }
            
    [JsonPropertyName("hasNext")]
    public bool HasNext { get; set; }
            
    [JsonPropertyName("content")]
    public Collection[]? Collections { get; set; }
}
