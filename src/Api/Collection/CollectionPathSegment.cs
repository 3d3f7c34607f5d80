/*
 * One step of a collection's path, pairing the collection's id with its localized name.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using AdaptiveImages.Celum.Api;

namespace AdaptiveImages.Celum.Api.Collection;

[DebuggerDisplay("{Name}")]
internal class CollectionPathSegment
{
    [JsonPropertyName("collectionId")]
    public int Id { get; set; }
            
    [JsonPropertyName("collectionName")]
    public LocalizedString? Name { get; set; }
}
