/*
 * The rules the jobs rest on: the API address checks made when a client is configured, and the
 * MIME type given to downloaded files.
 */
using AdaptiveImages.Celum.Api;

namespace AdaptiveImages.Celum.Tests;

public class RulesTests
{
    [Fact]
    public void Configure_takes_a_host_and_path_with_a_trailing_slash_and_sends_basic_credentials()
    {
        var client = new HttpClient();
        client.Configure("celum.example/content-api/v1/", "user", "secret");

        Assert.Equal(new Uri("https://celum.example/content-api/v1/"), client.BaseAddress);
        // The expected header is Basic followed by the Base64 of user name, colon and password, as
        // the Basic scheme defines.
        Assert.Equal("Basic dXNlcjpzZWNyZXQ=", client.DefaultRequestHeaders.Authorization?.ToString());

        // A scheme or a missing trailing slash gives ArgumentException. A blank address gives
        // exactly ArgumentNullException.
        Assert.Throws<ArgumentException>(() => new HttpClient().Configure("https://celum.example/", "user", "secret"));
        Assert.Throws<ArgumentException>(() => new HttpClient().Configure("celum.example/content-api/v1", "user", "secret"));
        Assert.Throws<ArgumentNullException>(() => new HttpClient().Configure(" ", "user", "secret"));
    }

    [Theory]
    [InlineData("logo.GIF", "image/gif")]
    [InlineData("chair.png", "image/png")]
    [InlineData("scan.bmp", "image/bmp")]
    [InlineData("drawing.tif", "image/jpeg")]
    [InlineData(null, "image/jpeg")]
    public void Mime_type_follows_the_extension_and_falls_back_to_jpeg(string? filename, string mimeType)
    {
        Assert.Equal(mimeType, CelumMimeTypeHelper.GetMimeType(filename));
    }
}
