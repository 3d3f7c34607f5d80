/*
 * Defines the JSON shape of a folder node and of the list wrapper the service returns under value.
 * GetName prefers the English name, then the first name given, then N/A, so it never returns null
 * for display.
 */
using System.Text.Json.Serialization;

#pragma warning disable S1104
#pragma warning disable S3925

namespace AdaptiveImages.Celum.Legacy.Api.Node
{
    internal class Node
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public LocalizedString[] Name { get; set; }

        [JsonPropertyName("children")]
        public Node[] Children { get; set; }

        public string GetName()
        {
            var name = Name?.FirstOrDefault(x => x.Language == "en")?.Value;
            if (name == null)
                name = Name?.FirstOrDefault()?.Value ?? "N/A";
            return name;
        }

        public override string ToString()
        {
            return GetName();
        }
    }

    internal class NodeList
    {
        [JsonPropertyName("value")]
        public Node[] Nodes { get; set; }
    }
}
