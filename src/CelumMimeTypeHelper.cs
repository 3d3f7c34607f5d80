/*
 * Maps a filename's extension, ignoring case, to an image MIME type; unknown, missing or null
 * names fall back to image/jpeg.
 */
namespace AdaptiveImages.Celum;

internal static class CelumMimeTypeHelper
{
    public static string GetMimeType(string? filename)
    {
        var ext = Path.GetExtension(filename ?? "").ToLower();
            
        return ext switch
        {
            ".gif" => "image/gif",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };
    }
}
