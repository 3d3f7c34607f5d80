/*
 * Upload flag for a collection; the provider's UploadAsync always throws.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Celum.Api.Collection;

internal class CollectionPermissions
{
    [JsonPropertyName("upload")]
    public bool Upload { get; set; }
}
