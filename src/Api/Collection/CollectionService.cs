/*
 * Pages through the asset library's collection tree over an injected HttpClient, using relative
 * request paths. GetCollectionsAsync builds one query sorted by name, with optional recursion,
 * page size, page number and parent filter, and reads back one CollectionList. GetAllCollections
 * calls it with page numbers 1, 2, 3 and so on while the response reports a next page, and gathers
 * every collection into one list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace AdaptiveImages.Celum.Api.Collection;

internal class CollectionService
{
    private HttpClient _httpClient;
	private ILogger<CollectionService> _logger;

	public CollectionService(HttpClient httpClient, ILogger<CollectionService> logger)
	{
		_httpClient = httpClient;
		_logger = logger;
	}


    /// <summary>
    /// Get a collection by ID.
    /// </summary>
    public async Task<Collection> GetCollectionAsync(int id)
	{
		return await _httpClient.Get<Collection>($"collections/{id}");
	}


	/// <summary>
	/// Null size and page are left out of the query, and the log then shows page 1. For example,
	/// parentId 5, size 200, page 2 and recursive true build
	/// "collections?sort=name,asc&amp;recursive=true&amp;size=200&amp;page=2&amp;parentId=5".
	/// </summary>
	public async Task<CollectionList> GetCollectionsAsync(int? parentId = null, int? size = null, int? page = null, bool recursive = true)
	{
		if (parentId == null)
		{
			_logger.LogWarning("Retrieving all collections as no parent was specified. This is potentially *very* time-consuming.");
        }

        var sb = new StringBuilder("collections?sort=name,asc");
        if (recursive)
        {
            sb.Append("&recursive=true");
        }
        if (size != null)
        {
            sb.Append($"&size={size}");
        }
        if (page != null)
        {
            sb.Append($"&page={page}");
        }
		if (parentId != null)
		{
			sb.Append($"&parentId={parentId}");
			_logger.LogDebug("Retrieving page {page} of collections under parent with ID {parentId}...", page ?? 1, parentId);
        }
		else
		{
			_logger.LogDebug("Retrieving page {page} of root-level collections...", page ?? 1);
        }

        return await _httpClient.Get<CollectionList>(sb.ToString());
	}


    /// <summary>
    /// Retrieves all collections, page by page.
    /// </summary>
    public async Task<IEnumerable<Collection>> GetAllCollections(int? parentId = null, int pageSize = 200)
    {
        // Start time, used only for the duration in the final log line.
        var start = DateTime.Now;

        var collections = new List<Collection>();
        _logger.LogInformation("Retrieving all collections...");

		// Page numbers start at 1 here, the same as the default page in SearchAsync.
		int pageNumber = 1;

        var response = await GetCollectionsAsync(parentId, pageSize, pageNumber);
        // An empty first page returns at once; a null Collections array falls through to the
        // null-coalescing loop below.
        if (response.Collections?.Length == 0) return collections;

        foreach (var collection in response?.Collections ?? [])
        {
            collections.Add(collection);
        }

        var hasNextPage = response?.HasNext ?? false;
        // With 450 collections at page size 200, and hasNext true on pages 1 and 2, this fetches
        // pages 2 and 3 after page 1.
        while (hasNextPage)
        {
            pageNumber++;
            response = await GetCollectionsAsync(parentId, pageSize, pageNumber);
            hasNextPage = response.HasNext;

            foreach (var collection in response?.Collections ?? [])
            {
                collections.Add(collection);
            }
        }

		_logger.LogInformation("Retrieved {count} collections in {duration} seconds.", collections.Count, (DateTime.Now - start).TotalSeconds);
        return collections;
    }
}
