/*
 * Implements the image provider interface over the legacy asset API. The Options property turns
 * the remote folder tree into nested, selectable options and caches them. SearchAsync pages
 * through assets under the node of the chosen option. DownloadAsync resolves a download URL,
 * fetches the bytes and may re-encode them as JPEG, reading the asset metadata twice: once inside
 * GetUrlAsync and once for the conversion. GetUrlAsync picks one of the two configured download
 * formats from the file extension. Services are resolved through Injected wrappers on first use,
 * and updating or uploading throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdaptiveImages.Celum.Legacy.Api.Asset;
using AdaptiveImages.Celum.Legacy.Api.Node;
using AdaptiveImages.Providers;
using EPiServer.Framework.Cache;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AdaptiveImages.Celum.Legacy
{
    internal class LegacyCelumImageProvider : IImageProvider
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(LegacyCelumImageProvider));

        /// <summary>
        /// Injected resolves the service from the service locator when Service is first read, so
        /// the constructor needs only the settings.
        /// </summary>
        private Injected<CoraAssetService> _assetService;
        private CoraAssetService AssetService => _assetService.Service;

        private Injected<CoraNodeService> _nodeService;
        private CoraNodeService NodeService => _nodeService.Service;

        private Injected<ISynchronizedObjectInstanceCache> _cache;
        private ISynchronizedObjectInstanceCache Cache => _cache.Service;

        /// <summary>
        /// Name is part of the cache key and of every option Id built below. Changing it after
        /// options are cached leaves the old entry under the old key.
        /// </summary>
        public string Name { get; set; } = "celum";
        public string DisplayName { get; set; } = "Celum";

        public LegacyCelumImageProvider(LegacyCelumSettings settings)
        {
            // Both format IDs must be non-zero because GetUrlAsync uses one of them for every
            // download, while RootNodeId stays optional.
            if (settings.UnmodifiedFormatId == 0 || settings.ConvertedFormatId == 0)
                throw new ArgumentException("Download formats must be specified", nameof(settings));
            CelumSettings = settings;
        }

        public LegacyCelumSettings CelumSettings { get; set; }

        public ImageProviderMetaDataProperty MetadataProperties => ImageProviderMetaDataProperty.Filename | ImageProviderMetaDataProperty.Description;

        public IList<IImageProviderOption> Options
        {
            get
            {
                // Recursively maps a node to an option whose children start with a 📂 entry for the
                // node itself, so its own assets can be listed, followed by one option per child
                // node. For node 7 with children 8 and 9 and Name celum, this gives Id
                // celum_collection_7 with children celum_collection_7_all, celum_collection_8 and
                // celum_collection_9.
                IImageProviderOption CreateProviderOption(Node node)
                {
                    // Nodes with null Children get a fresh list that holds just the 📂 entry.
                    var providerSubOptions = node.Children?.Select(CreateProviderOption).ToList() ?? new(1);
                    providerSubOptions.Insert(0, new LegacyCelumImageProviderOption()
                    {
                        Id = $"{Name}_collection_{node.Id}_all",
                        DisplayName = "📂",
                        Capabilities = ImageProviderOptionCapability.SearchResultPaging | ImageProviderOptionCapability.Listing,
                        Node = node
                    });
                    return new LegacyCelumImageProviderOption()
                    {
                        Id = $"{Name}_collection_{node.Id}",
                        DisplayName = node.GetName(),
                        Capabilities = ImageProviderOptionCapability.SearchResultPaging | ImageProviderOptionCapability.Listing,
                        Node = node,
                        Children = providerSubOptions
                    };
                }

                try
                {
                    var cacheKey = "image_provider_options_" + Name;

                    // Try without lock first
                    if (this.Cache.TryGet(cacheKey, ReadStrategy.Wait, out List<IImageProviderOption> providerOptions))
                        return providerOptions;

                    // Only one thread at a time on this instance runs the rebuild below.
                    lock (this)
                    {
                        if (providerOptions == null || !providerOptions.Any())
                        {
                            _logger.Debug("Retrieving nodes through the legacy Celum API...");

                            // Retrieve all nodes
                            NodeList rootNodes = null;
                            try
                            {
                                // Blocks on the async call because a property getter cannot await.
                                // A failure is logged and leaves rootNodes null, which falls
                                // through to the search-only option.
                                rootNodes = NodeService.GetAllNodes(CelumSettings.RootNodeId).GetAwaiter().GetResult();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Failed to retrieve nodes through Celum legacy API", ex);
                            }


                            // A failed request or an empty tree yields one search-only option
                            // without the Listing capability, so SearchAsync will demand criteria
                            // for it. After a failed request the fallback is not cached, so the
                            // next read retries.
                            if (rootNodes?.Nodes?.Any() != true)
                            {
                                providerOptions =
                                [
                                    new LegacyCelumImageProviderOption()
                                    {
                                        DisplayName = "🔍",
                                        Id = Name + "_everything",
                                        Capabilities = ImageProviderOptionCapability.SearchResultPaging,
                                    }
                                ];
                            }
                            else if (CelumSettings.RootNodeId > 0)
                            {
                                // With a root configured, GetAllNodes wraps the single returned
                                // node in a one-element list. Its children become the top-level
                                // options, preceded by a 🏠 entry that lists the root itself.
                                var selectedRootNode = rootNodes.Nodes.First();
                                // This exception is caught below and becomes the error option,
                                // which is not cached.
                                if (selectedRootNode == null || selectedRootNode.Id != CelumSettings.RootNodeId)
                                    throw new Exception("Failed to retrieve configured root node");
                                providerOptions = selectedRootNode.Children?.Select(CreateProviderOption).ToList() ?? new(0);
                                providerOptions.Insert(0, new LegacyCelumImageProviderOption()
                                {
                                    Id = $"{Name}_collection_{selectedRootNode.Id}_all",
                                    DisplayName = "🏠 " + selectedRootNode.GetName(),
                                    Capabilities = ImageProviderOptionCapability.SearchResultPaging | ImageProviderOptionCapability.Listing,
                                    Node = selectedRootNode
                                });
                            }
                            else
                            {
                                // RootNodeId is null, zero or negative here, and each returned
                                // top-level node becomes an option.
                                providerOptions = rootNodes.Nodes.Select(CreateProviderOption).ToList();
                            }

                            _logger.Debug($"Adding {providerOptions.Count} Celum nodes to the cache...");
                            // The expiry is sliding, so each cache hit pushes eviction another 120
                            // minutes out.
                            if (rootNodes != null)
                                this.Cache.Insert(cacheKey, providerOptions,
                                    new CacheEvictionPolicy(TimeSpan.FromMinutes(120), CacheTimeoutType.Sliding));
                        }
                    }

                    return providerOptions;
                }
                catch (Exception ex)
                {
                    // The error option is returned without being cached, so the next read retries
                    // the request.
                    _logger.Error("Failed to retrieve options for Celum image provider", ex);
                    return new List<IImageProviderOption>(1)
                    {
                        new LegacyCelumImageProviderOption()
                        {
                            Id = Name + "_error",
                            DisplayName = "An error occured."
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Re-encodes a PNG, or any file whose extension starts with .tif (so .tiff too), as JPEG
        /// only when every pixel is fully opaque. Other formats, and images with any alpha below
        /// 255, are returned unchanged, and null input yields null.
        /// </summary>
        private async Task<byte[]> ConvertNonTransparentTiffOrPngToJpeg(Asset asset, byte[] binaryData)
        {
            if (binaryData == null || asset == null)
                return null;

            var ext = Path.GetExtension(asset.FileInformation?.Filename)?.ToLower() ?? "";
            var isConvertibleFileFormat = ext.StartsWith(".tif") || ext == ".png";

            if (!isConvertibleFileFormat)
                return binaryData; // Image format cannot hold transparency

            // Loading as Rgba32 gives every image an alpha channel to inspect.
            using var image = Image.Load<Rgba32>(binaryData);
            var hasTransparency = false;
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    Span<Rgba32> pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < pixelRow.Length; x++)
                    {
                        if (pixelRow[x].A < 255)
                        {
                            hasTransparency = true;
                            break;
                        }
                    }
                }
            });

            if (hasTransparency)
                return binaryData; // Image appears to be transparent.

            // Convert to jpg
            // Writes to a memory stream and returns a array out
            using (MemoryStream ms = new MemoryStream())
            {
                // The default JPEG encoder settings are used.
                await image.SaveAsJpegAsync(ms);
                ms.Position = 0;
                using BinaryReader br = new BinaryReader(ms);

                // The cast assumes the encoded output fits in the int range.
                return br.ReadBytes((int)ms.Length);
            }
        }

        /// <summary>
        /// The steps must run in this order: GetUrlAsync checks that the asset exists and picks its
        /// format, then the bytes are fetched, then the asset is read again so its filename can
        /// drive the conversion and the MIME type. A non-numeric id throws from int.Parse.
        /// </summary>
        public async Task<IImageProviderAssetData> DownloadAsync(string id)
        {
            var url = await GetUrlAsync(id);

            var binaryData = await AssetService.Download(url);

            var asset = await AssetService.GetAssetAsync(int.Parse(id));

            var convertedData = await ConvertNonTransparentTiffOrPngToJpeg(asset, binaryData);

            return new ImageProviderAssetData()
            {
                Bytes = convertedData,
                // Re-encoded bytes are JPEG whatever the original filename says.
                MimeType = convertedData != binaryData ? "image/jpeg" : CelumMimeTypeHelper.GetMimeType(asset?.FileInformation?.Filename),
            };
        }

        public async Task<IImageProviderAsset> GetAsync(string id)
        {
            return (await AssetService.GetAssetAsync(int.Parse(id)))
                .ToImageProviderAsset(this);
        }

        public async Task<string> GetUrlAsync(string id)
        {
            var asset = await AssetService.GetAssetAsync(int.Parse(id));
            // An Id of 0 is treated as the service having returned no real asset.
            if (asset.Id == 0)
                throw new Exception("Failed to retrieve download URL for asset with ID " + id);

            // Web-ready formats use the unmodified format, and anything else, including a missing
            // extension, uses the converted one. For example, TIF lowercases to tif, so
            // ConvertedFormatId is requested.
            var formatId = asset.FileInformation?.FileExtension?.ToLower() switch
            {
                "gif" or "png" or "jpg" or "jpeg" => CelumSettings.UnmodifiedFormatId,
                _ => CelumSettings.ConvertedFormatId,
            };
            // The settings properties can still be set after construction, so the zero check is
            // repeated here.
            if (formatId == 0)
                throw new Exception("Failed to identify valid download format for image with ID: " + id);

            var result = await AssetService.GetDownloadUrlAsync(asset.Id, formatId.ToString());
            if (string.IsNullOrWhiteSpace(result.Url))
                throw new Exception("Failed to retrieve download URL for Celum asset with ID " + id);

            return result.Url;
        }

        public async Task<IList<IImageProviderAsset>> SearchAsync(string criteria,
            IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null)
        {
            // Get applicable option
            var option = options?.LastOrDefault() as ImageProviderOption ?? throw new ArgumentException("No provider option specified");
            // The last option is taken as the current selection. A null or empty list, or an
            // option that is not an ImageProviderOption, has already thrown ArgumentException on
            // the line above.
            if (option is not LegacyCelumImageProviderOption celumProviderOption)
                throw new NotSupportedException("Provider option must be of type LegacyCelumImageProviderOption");

            // Empty criteria are allowed only on options with Listing, which rules out the
            // search-only fallback.
            if (string.IsNullOrWhiteSpace(criteria) && !celumProviderOption.Capabilities.HasFlag(ImageProviderOptionCapability.Listing))
                throw new NotSupportedException("Provider option does not support listing results without criteria");

            // The offset counts items: with a page size of 20, page 3 gives (3-1)*20 = 40. Page 1,
            // a null page or a null page size gives a null offset.
            int? offset = celumProviderOption.SearchResultPageSize.HasValue && searchResultPage > 1 ? (searchResultPage - 1) * celumProviderOption.SearchResultPageSize : null;
            // A null Node, as on the search-only option, passes a null node ID.
            var result = await AssetService.SearchAsync(criteria, celumProviderOption.Node?.Id, offset, celumProviderOption.SearchResultPageSize, true);

            // A null result or a null asset list yields an empty list.
            return result?.Assets?.Select(x => x.ToImageProviderAsset(this)).ToList() ?? new List<IImageProviderAsset>(0);
        }

        public Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = default)
        {
            throw new NotSupportedException();
        }

        public Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = default)
        {
            throw new NotSupportedException();
        }

        public AlternateText.IAlternateTextGenerator AlternateTextGenerator { get; set; }
    }
}
