/*
 * Holds the connection and download options that AddCelum registers as a singleton. Credentials,
 * address and root node are fixed at construction; the format ids and the extension list can
 * change afterwards.
 */
namespace AdaptiveImages.Celum;

/// <summary>
/// The default address has no scheme and ends in a slash, as Configure requires.
/// ImageFileExtensions entries have no leading dot, because DownloadAsync strips the dot before the
/// lookup.
/// </summary>
public class CelumSettings(
    string username, 
    string password, 
    string apiBaseAddress = "integration.celum.cloud/content-api/v1/",
    int? rootNodeId = null,
    int downloadFormatId = 1,
    int? normalizedDownloadFormatId = null)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
    public string ApiBaseAddress { get; } = apiBaseAddress;
    public int? RootNodeId { get; } = rootNodeId;

    /// <summary>
    /// Default is Original format
    /// </summary>
    public int DownloadFormatId { get; set; } = downloadFormatId;
    
    /// <summary>
    /// Download format ID to fall back on when asset isn't one of the image file extensions. If null, it won't do anything.
    /// </summary>
    public int? NormalizedDownloadFormatId { get; set; } = normalizedDownloadFormatId;
    
    /// <summary>
    /// File extensions that are downloaded in their own format
    /// </summary>
    public string[] ImageFileExtensions { get; set; } = ["jpg", "jpeg", "png", "gif", "webp"];
}
