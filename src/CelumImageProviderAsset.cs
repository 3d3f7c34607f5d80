/*
 * Adds a file extension to the asset model, which DownloadAsync checks when it picks a format.
 */
using AdaptiveImages.Providers;

namespace AdaptiveImages.Celum;

internal class CelumImageProviderAsset : ImageProviderAsset
{
    public string? FileExtension { get; set; }
}
