/*
 * Exposes a Celum asset library to the CMS image picker as a read-only provider. The Options
 * getter loads the collections once, builds a nested option tree from their parent ids and caches
 * it for five minutes. SearchAsync then limits a search to the collection held by the chosen
 * option. GetAsync reads one asset's metadata through a 30-second cache, and DownloadAsync picks a
 * download format, resolves a URL and fetches the bytes. Services are resolved through Injected
 * fields, so the instance created with new at registration works once the container is built;
 * update and upload are not supported.
 */
using AdaptiveImages.Celum.Api.Asset;
using AdaptiveImages.Configuration;
using AdaptiveImages.Providers;
using AdaptiveImages.Providers.AlternateText;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;

namespace AdaptiveImages.Celum
{
    public class CelumImageProvider : IImageProvider
    {
        /// <summary>
        /// Used as the prefix of cache keys and option ids; for example, the fallback option id
        /// becomes celum_everything.
        /// </summary>
        public string Name { get; set; } = "celum";
        public string DisplayName { get; set; } = "Celum";

        public IAlternateTextGenerator? AlternateTextGenerator { get; set; }

        public ImageProviderMetaDataProperty MetadataProperties => 
            ImageProviderMetaDataProperty.Alt;
        
        /// <summary>
        /// Each Injected field resolves its service from the service locator when .Service is read,
        /// which is why the class needs no constructor arguments.
        /// </summary>
        private readonly Injected<Api.Asset.AssetService> _assetService;
        private readonly Injected<Api.Collection.CollectionService> _collectionService;
        private readonly Injected<CelumSettings> _celumSettings;
        private readonly Injected<IAddonSettings> _addonSettings;
        private readonly Injected<ISynchronizedObjectInstanceCache> _cache;
        private readonly Injected<ILogger<CelumImageProvider>> _logger;

        public IList<IImageProviderOption> Options
        {
            get
            {
                // The key includes Name, for example image_provider_options_celum, so each
                // provider name gets its own cached tree.
                var cacheKey = "image_provider_options_" + Name;
                if (Cache.TryGet(cacheKey, ReadStrategy.Wait, out IList<IImageProviderOption> cachedOptions))
                {
                    return cachedOptions;
                }

                try
                {
                    _logger.Service.LogInformation("Constructing image provider options based on Celum collections...");

                    // A property getter cannot await, so it blocks on the async calls. The
                    // collection list is fetched once, and every level of the tree is filtered
                    // from it in memory.
                    var collections = CollectionService.GetAllCollections(CelumSettings.RootNodeId, 200).GetAwaiter().GetResult();
                    // Shared by all recursive CreateOption calls, so any collection id that is
                    // reached twice stops the whole build.
                    var processedCollections = new HashSet<int>();
                    
                    Api.Collection.Collection? rootCollection = null;
                    // Matches only a RootNodeId above zero; null or 0 leaves rootCollection null,
                    // and top-level collections are used instead.
                    if (CelumSettings.RootNodeId is { } rootNodeId and > 0)
                    {
                        rootCollection = CollectionService.GetCollectionAsync(rootNodeId).GetAwaiter().GetResult();
                    }
                    
                    // A deferred query: with a root, it selects the root's direct children;
                    // without one, it selects collections whose path has exactly one segment. Any
                    // and Select each evaluate it.
                    var rootNodes = rootCollection != null
                        ? collections.Where(x => x.ParentId == rootCollection.Id)
                        : collections.Where(x => x.Path?.Segments?.Length == 1);

                    // Converts a collection and all its descendants recursively, finding children
                    // by ParentId in the list that is already loaded.
                    IImageProviderOption CreateOption(Api.Collection.Collection collection)
                    {
                        if (processedCollections.Contains(collection.Id))
                        {
                            // The exception leaves the recursion and reaches the catch below, so
                            // the editor gets the single error option and the recursion does not
                            // run without end.
                            throw new Exception("Seems we have a circular reference in Celum collections.");
                        }

                        processedCollections.Add(collection.Id);
                        
                        // If HasChildren is false, the result is null, which gives an empty
                        // Children list and no extra entry. If HasChildren is true but nothing
                        // matches, the list still holds the entry inserted below.
                        var children = collection.HasChildren
                            ? collections.Where(x => x.ParentId == collection.Id)
                                .ToList()
                                .Select(CreateOption)
                                .ToList()
                            : null;

                        // Puts an entry that searches the whole collection first among the
                        // children, so a branch can be searched without picking a leaf; its id
                        // looks like celum_collection_12_all.
                        children?.Insert(0, new CelumImageProviderOption
                        {
                            Id = $"{Name}_collection_{collection.Id}_all",
                            DisplayName = "📂",
                            Capabilities = ImageProviderOptionCapability.Search | ImageProviderOptionCapability.Limit,
                            Collection = collection,
                            SearchResultPageSize = _addonSettings.Service.MaxSearchResultSize
                        });
                        
                        // If the collection has no English name, DisplayName falls back to the
                        // form Collection 12.
                        return new CelumImageProviderOption
                        {
                            Id = $"{Name}_collection_{collection.Id}",
                            DisplayName = collection.Name?.Default ?? $"Collection {collection.Id}",
                            Capabilities = ImageProviderOptionCapability.Search | ImageProviderOptionCapability.Limit,
                            Collection = collection,
                            Children = children ?? new List<IImageProviderOption>(),
                            SearchResultPageSize = _addonSettings.Service.MaxSearchResultSize
                        };
                    }

                    IList<IImageProviderOption> options;

                    // When there are no top-level collections, for example in an empty library or
                    // under a root without children, this gives one search option with no
                    // collection; SearchAsync then uses RootNodeId or 0.
                    if (!rootNodes.Any())
                    {
                        options = new List<IImageProviderOption>
                        {
                            new CelumImageProviderOption
                            {
                                DisplayName = "🔍",
                                Id = Name + "_everything",
                                Capabilities = ImageProviderOptionCapability.Search,
                                SearchResultPageSize = _addonSettings.Service.MaxSearchResultSize
                            }
                        };                        
                    }
                    else
                    {
                        options = rootNodes.Select(CreateOption).ToList();

                        if (rootCollection != null)
                        {
                            // With a root configured, an entry that searches the root itself goes
                            // first. Its label calls LocalizedString.ToString, so a missing
                            // English name shows N/A.
                            options.Insert(0, new CelumImageProviderOption
                            {
                                Id = $"{Name}_collection_{rootCollection.Id}_all",
                                DisplayName = $"🏠 {rootCollection.Name}",
                                Capabilities = ImageProviderOptionCapability.Search | ImageProviderOptionCapability.Limit,
                                Collection = rootCollection,
                                SearchResultPageSize = _addonSettings.Service.MaxSearchResultSize
                            });
                        }
                    }
                    
                    // The expiry is sliding, and each read renews it, so library changes appear
                    // only after five minutes without any reads.
                    Cache.Insert(cacheKey, options, new CacheEvictionPolicy(TimeSpan.FromMinutes(5), CacheTimeoutType.Sliding));

                    return options;
                }
                catch (Exception x)
                {
                    // The error option is returned without being cached, so the next read tries
                    // the build again.
                    _logger.Service.LogError(x, "Failed to retrieve options for Celum image provider");
                    return new List<IImageProviderOption>
                    {
                        new CelumImageProviderOption
                        {
                            Id = Name + "_error",
                            DisplayName = "An error occured."
                        }
                    };
                }
            }
        }

        private Api.Asset.AssetService AssetService => _assetService.Service;
        private Api.Collection.CollectionService CollectionService => _collectionService.Service;
        private CelumSettings CelumSettings => _celumSettings.Service;
        private ISynchronizedObjectInstanceCache Cache => _cache.Service;

        public async Task<IImageProviderAssetData> DownloadAsync(string id)
        {
            // A non-numeric id, for example abc, raises ArgumentException before any request is
            // sent.
            if (!int.TryParse(id, out var assetId))
            {
                throw new ArgumentException("Invalid asset ID.", nameof(id));
            }

            var downloadFormatId = CelumSettings.DownloadFormatId;
            
            // Metadata is fetched only when a normalized format is set and the asset has a
            // FileExtension. For example, with DownloadFormatId 1 and NormalizedDownloadFormatId
            // 5, scan.tif gives tif, which is not in ImageFileExtensions, so format 5 is
            // requested; photo.jpg keeps format 1.
            if (CelumSettings.NormalizedDownloadFormatId.HasValue)
            {
                // The cast requires ToImageProviderAsset to return a CelumImageProviderAsset; any
                // other type throws InvalidCastException.
                var asset = (CelumImageProviderAsset)(await AssetService.GetAsync(assetId)).ToImageProviderAsset(this);
                if (!String.IsNullOrWhiteSpace(asset.FileExtension) && 
                    !CelumSettings.ImageFileExtensions.Contains(Path.GetExtension(asset.Filename)?.TrimStart('.')))
                {
                    downloadFormatId = CelumSettings.NormalizedDownloadFormatId!.Value;
                }
            }
            
            var download = await AssetService.GetUrlAsync(assetId, downloadFormatId);

            // An empty URL leaves nothing to download, so the method fails and names the asset id.
            if (String.IsNullOrWhiteSpace(download.Url))
            {
                throw new Exception("Failed to retrieve download URL for asset with ID " + id);
            }
            
            var bytes = await AssetService.DownloadAsync(download.Url);

            // The MIME type comes from the download's own filename, so a normalized format is
            // labelled by its extension; unknown extensions become image/jpeg.
            return new ImageProviderAssetData
            {
                Bytes = bytes,
                MimeType = CelumMimeTypeHelper.GetMimeType(download.Filename)
            };
        }

        public async Task<IImageProviderAsset> GetAsync(string id)
        {
            // Read-through cache with keys like celum_GetAsync_42 and a 30-second sliding expiry;
            // with ReadStrategy.Wait, concurrent misses on the same key wait instead of each
            // calling the API.
            return await _cache.Service.ReadThrough(  $"{Name}_{nameof(GetAsync)}_{id}", async () =>
            {
                try
                {
                    _logger.Service.LogDebug("Retrieving metadata for asset with ID '{id}' from CMP...", id);

                    var asset = await AssetService.GetAsync(int.Parse(id));
                    return asset.ToImageProviderAsset(this);
                }
                catch (Exception x)
                {
                    // Any failure, including a non-numeric id, is logged and then replaced by the
                    // generic exception below, which reaches the caller.
                    _logger.Service.LogError(x, "Failed to retrieve metadata for asset with ID '{id}'.", id);
                }

                throw new Exception("Failed to retrieve asset metadata.");
            }, _ => new CacheEvictionPolicy(TimeSpan.FromSeconds(30), CacheTimeoutType.Sliding), ReadStrategy.Wait);
        }

        public async Task<string> GetUrlAsync(string id)
        {
            // Uses only the configured format, without the normalization done in DownloadAsync. A
            // non-numeric id throws FormatException, and a missing URL becomes an empty string.
            return (await AssetService.GetUrlAsync(int.Parse(id), CelumSettings.DownloadFormatId)).Url ?? "";
        }

        public async Task<IList<IImageProviderAsset>> SearchAsync(string? criteria, IEnumerable<IImageProviderOption>? options = null, int? searchResultPage = null)
        {
            // Only the last option is used; a null or empty sequence, or a last option that is not
            // a CelumImageProviderOption, throws.
            if (options?.LastOrDefault() is not CelumImageProviderOption option)
            {
                throw new ArgumentNullException("No provider option specified");
            }

            // Order of precedence: the option's collection, then RootNodeId, then 0. The fallback
            // option has no collection, so RootNodeId decides for it.
            var collectionId = option.Collection?.Id ?? CelumSettings.RootNodeId ?? 0;
            // A zero id only produces a warning; the search still runs with it.
            if (collectionId == 0)
            {
                _logger.Service.LogWarning("There is no root node ID set for Celum integration, and no collection ID was associated with image provider option '{Name}'.", option.DisplayName);
            }
            
            // Null criteria become an empty string, the page size falls back to the add-on
            // maximum, and the page falls back to 1.
            var assetList = await AssetService
                .SearchAsync(criteria ?? "", collectionId, option.SearchResultPageSize ?? _addonSettings.Service.MaxSearchResultSize, searchResultPage ?? 1);
            // A result without Assets becomes an empty list.
            return assetList.Assets?.Select(x => x.ToImageProviderAsset(this))?.ToList() ?? [];
        }

        public Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption>? options = null)
        {
            throw new NotSupportedException();
        }

        public Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption>? options = null)
        {
            throw new NotSupportedException();
        }
    }
}
