/*
 * Stand-in for the host (the AdaptiveImages add-on of EPiServer CMS): the image provider contract,
 * its option, asset and asset data models, and the factory that keeps the registered providers.
 */
using AdaptiveImages.Providers.AlternateText;

namespace AdaptiveImages.Providers
{
    [Flags]
    public enum ImageProviderMetaDataProperty
    {
        None = 0,
        Alt = 1
    }

    [Flags]
    public enum ImageProviderOptionCapability
    {
        None = 0,
        Search = 1,
        Limit = 2
    }

    public interface IImageProviderOption
    {
        string? Id { get; set; }
        string? DisplayName { get; set; }
        ImageProviderOptionCapability Capabilities { get; set; }
        IList<IImageProviderOption> Children { get; set; }
        int? SearchResultPageSize { get; set; }
    }

    public class ImageProviderOption : IImageProviderOption
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public ImageProviderOptionCapability Capabilities { get; set; }
        public IList<IImageProviderOption> Children { get; set; } = new List<IImageProviderOption>();
        public int? SearchResultPageSize { get; set; }
    }

    public interface IImageProviderAsset
    {
        string? Id { get; set; }
        string? Provider { get; set; }
        string? Name { get; set; }
        string? Filename { get; set; }
        long Filesize { get; set; }
        string? Thumbnail { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        string? Description { get; set; }
    }

    public class ImageProviderAsset : IImageProviderAsset
    {
        public string? Id { get; set; }
        public string? Provider { get; set; }
        public string? Name { get; set; }
        public string? Filename { get; set; }
        public long Filesize { get; set; }
        public string? Thumbnail { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string? Description { get; set; }
    }

    public interface IImageProviderAssetData
    {
        byte[] Bytes { get; set; }
        string MimeType { get; set; }
    }

    public class ImageProviderAssetData : IImageProviderAssetData
    {
        public byte[] Bytes { get; set; } = [];
        public string MimeType { get; set; } = "";
    }

    public interface IImageProvider
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        IAlternateTextGenerator? AlternateTextGenerator { get; set; }
        ImageProviderMetaDataProperty MetadataProperties { get; }
        IList<IImageProviderOption> Options { get; }
        Task<IImageProviderAssetData> DownloadAsync(string id);
        Task<IImageProviderAsset> GetAsync(string id);
        Task<string> GetUrlAsync(string id);
        Task<IList<IImageProviderAsset>> SearchAsync(string? criteria, IEnumerable<IImageProviderOption>? options = null, int? searchResultPage = null);
        Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption>? options = null);
        Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption>? options = null);
    }

    /// <summary>
    /// Keeps the registered providers by name; a provider registered again under the same name
    /// replaces the earlier one.
    /// </summary>
    public class ImageProviderFactory
    {
        public static ImageProviderFactory Instance { get; } = new();

        private readonly Dictionary<string, IImageProvider> _providers = new();

        public void Register(IImageProvider provider) => _providers[provider.Name] = provider;

        public IImageProvider this[string name] => _providers[name];
    }
}

namespace AdaptiveImages.Providers.AlternateText
{
    public interface IAlternateTextGenerator
    {
    }
}

namespace AdaptiveImages.Configuration
{
    public interface IAddonSettings
    {
        int MaxSearchResultSize { get; }
    }

    public class AddonSettings : IAddonSettings
    {
        public int MaxSearchResultSize { get; set; } = 20;
    }
}
