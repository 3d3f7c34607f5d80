/*
 * Fetches the folder tree with one OData-style query that selects id, name and hasChildren and
 * expands children six levels below the requested nodes; deeper nodes come back without Children.
 * With no root ID, a parent-is-null filter returns the top-level nodes as a list. A positive root
 * ID targets Nodes(id) and gets back a single node, which is wrapped in a one-element NodeList so
 * callers always see one shape. A zero or negative ID drops both the filter and the key,
 * requesting the unfiltered node list.
 */
using AdaptiveImages.Celum.Api;
using Microsoft.Extensions.Logging;

#pragma warning disable S3925

namespace AdaptiveImages.Celum.Legacy.Api.Node
{
    internal class CoraNodeService(HttpClient httpClient, ILogger<CoraNodeService> logger)
    {
        private readonly HttpClient _httpClient = httpClient;
        private readonly ILogger<CoraNodeService> _logger = logger;

        public async Task<NodeList> GetAllNodes(int? rootNodeId = default)
        {
            var uri = "$select=id,name,hasChildren&" +
                      "$expand=children($select=id,name,hasChildren;" +
                      "$expand=children($select=id,name,hasChildren;" +
                      "$expand=children($select=id,name,hasChildren;" +
                      "$expand=children($select=id,name,hasChildren;" +
                      "$expand=children($select=id,name,hasChildren;" +
                      "$expand=children($select=id,name,hasChildren))))))";
            if (!rootNodeId.HasValue)
                uri = "$filter=parent eq null&" + uri;
            uri = "Nodes" + (rootNodeId is > 0 ? $"({rootNodeId})" : "") + "/?" + uri;

            if (rootNodeId > 0)
            {
                var node = await _httpClient.Get<Node>(uri);
                return new NodeList()
                {
                    Nodes =
                    [
                        node
                    ]
                };
            }

            _logger.LogDebug("Retrieving Celum nodes from: " + uri);
            return await _httpClient.Get<NodeList>(uri);
        }
    }
}
