/*
 * Calls the asset library's asset endpoints through two clients: the injected, authenticated one
 * for search, metadata and download-link requests, and a bare one that fetches file bytes.
 * SearchAsync combines an image-category filter, an optional phrase filter and an optional
 * recursive parent filter under one AND group, posts it, and reads an AssetList. A download takes
 * two calls: GetUrlAsync for a link, then DownloadAsync with that link's Url. The nested classes
 * give the shape of the search request JSON.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AdaptiveImages.Celum.Api.Asset;

internal class AssetService
{
    private readonly HttpClient _authenticatedClient;
    /// <summary>
    /// Created with no base address or default headers, so DownloadAsync needs an absolute URL and
    /// sends none of the injected client's settings.
    /// </summary>
    private readonly HttpClient _anonymousClient = new();

    public AssetService(HttpClient httpClient)
    {
        _authenticatedClient = httpClient; //this comes with base url, headers, etc.
    }

    /// <summary>
    /// Search for assets within a collection, using a fulltext filter on the name.
    /// </summary>
    public async Task<AssetList> SearchAsync(string keywords, int parentId = 0, int size = 20, int page = 1)
    {
        // The image category filter is always present, so even with empty keywords and parentId 0
        // the search returns only images.
        var filters = new List<AssetFilter>(1)
        {
            new AssetFilter
                {
                    Type = "ASSET_FILE_CATEGORY",
                    Values = new string[] { "IMAGE" }
                }
        };

        // Null or whitespace keywords add no text filter.
        if (!string.IsNullOrWhiteSpace(keywords))
        {
            filters.Add(new AssetFilter()
            {
                Type = "ASSET_FULLTEXT",
                Text = keywords,
                SearchType = "phrase"
            });
        }

        // A parentId of 0 or less searches the whole library; a positive one also matches assets
        // in subcollections, because Recursive is true.
        if (parentId > 0)
        {
            filters.Add(new AssetFilter()
            {
                Type = "ASSET_PARENT_ID",
                Values = new int[] { parentId },
                Recursive = true
            });
        }

        // With keywords "logo", parentId 12, page 2 and size 20, three filters are joined by AND
        // and the pagination is {page:2,size:20}. A page or size of 0 or less makes the pagination
        // null, which the Pagination property's WhenWritingNull setting leaves out of the JSON.
        // The inclusions ask for the file properties that ToImageProviderAsset reads for width and
        // height.
        var searchRequest = new AssetSearchRequest()
        {
            Filter = new AssetFilterGroup()
            {
                Type = "ASSET_LOGICAL",
                Operator = "AND",
                Filters = filters
            },
            Pagination = page > 0 && size > 0 ? new() { Page = page, Size = size } : null,
            Inclusions =
            [
                new() { Type = "ALL_FILE_PROPERTIES" },
                new() { Type = "ALL_DOWNLOAD_FORMATS" }
            ]
        };

        var json = JsonContent.Create(searchRequest);
        var response = await _authenticatedClient.PostAsync("assets/search", json);

        // A non-success status throws HttpRequestException before the body is read. A JSON null
        // body becomes an empty AssetList, with Count 0 and null Assets.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AssetList>() ?? new();
    }


    /// <returns>The Core Asset Metadata (Equivalent URL: assets/{id}?inclusions=ALL_FILE_PROPERTIES) </returns>
    public async Task<Asset> GetAsync(int id)
    {
        return await _authenticatedClient.Get<Asset>($"assets/{id}");
    }


    /// <summary>
    /// Get the URL for the image.
    /// </summary>
    /// <param name="downloadFormatId">-1 is the original format. *most* other formats return 200 but the url may say error.</param>
    public async Task<AssetDownloadUrl> GetUrlAsync(int id, int downloadFormatId)
    {
        return await _authenticatedClient.Get<AssetDownloadUrl>($"assets/{id}/download?downloadFormatId={downloadFormatId}");
    }


    /// <summary>
    /// Directly download byte[] from the presigned URL so we don't send ApiKey/Auth to the CDN/Blob Storage.
    /// </summary>
    public async Task<byte[]> DownloadAsync(string url)
    {
        return await _anonymousClient.Download(url);
    }

    public class AssetSearchRequest
    {
        [JsonPropertyName("filter")]
        public AssetFilterGroup Filter { get; set; }

        [JsonPropertyName("pagination")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Pagination Pagination { get; set; }

        [JsonPropertyName("inclusions")]
        public List<Inclusion> Inclusions { get; set; }
    }

    public class AssetFilterGroup
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("filters")]
        public List<AssetFilter> Filters { get; set; }

        [JsonPropertyName("operator")]
        public string Operator { get; set; }
    }

    public class AssetFilter
    {
        [JsonPropertyName("text")]
        public string Text { get; set; }

        [JsonPropertyName("searchType")]
        public string SearchType { get; set; }

        /// <summary>
        /// Typed as object so that it serializes whatever runtime type it holds, here a string
        /// array for the category filter and an int array for the parent filter.
        /// </summary>
        [JsonPropertyName("values")]
        public object Values { get; set; }

        [JsonPropertyName("recursive")]
        public bool? Recursive { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    public class Pagination
    {
        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("size")]
        public int Size { get; set; }
    }

    public class Inclusion
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

}
