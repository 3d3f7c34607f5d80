/*
 * Holds a collection's path; a path with a single segment marks the collection as top level.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Collection;

internal class CollectionPath
{
    [JsonPropertyName("collectionTypeId")]
    public int CollectionType { get; set; }
            
    [JsonPropertyName("pathSegments")]
    public CollectionPathSegment[]? Segments { get; set; }
}
