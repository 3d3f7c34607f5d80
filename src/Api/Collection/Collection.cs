/*
 * Models one collection as the API returns it. The provider links collections into a tree through
 * ParentId, treats one-segment paths as top level, and looks for children only when HasChildren is
 * set.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using AdaptiveImages.Celum.Api;

namespace AdaptiveImages.Celum.Api.Collection;

[DebuggerDisplay("{Name}")]
internal class Collection
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    
    [JsonPropertyName("parentId")]
    public int ParentId { get; set; }
            
    [JsonPropertyName("name")]
    public LocalizedString? Name { get; set; }
            
    [JsonPropertyName("icon")]
    public string? Icon { get; set; }
            
    [JsonPropertyName("hasChildren")]
    public bool HasChildren { get; set; }
            
    [JsonPropertyName("permissions")]
    public CollectionPermissions? Permissions { get; set; }
            
    [JsonPropertyName("path")]
    public CollectionPath? Path { get; set; }
}
