/*
 * One test a job of the provider, each through AddCelum and the provider the factory holds,
 * against the Celum stand-in server.
 */
using AdaptiveImages.Providers;

namespace AdaptiveImages.Celum.Tests;

public class CelumImageProviderTests(CelumServerFixture server) : IClassFixture<CelumServerFixture>
{
    /// <summary>
    /// Reaches only three levels: each option with its children, then the same again, which covers
    /// the grandchildren too (some options appear twice, which First ignores). An id deeper than
    /// that, or not present, makes First throw InvalidOperationException.
    /// </summary>
    private static IImageProviderOption Find(IEnumerable<IImageProviderOption> options, string id) =>
        options.SelectMany(o => o.Children.Prepend(o)).SelectMany(o => o.Children.Prepend(o)).First(o => o.Id == id);

    [Fact]
    public void Options_under_a_root_node_start_with_the_root_and_nest_its_subtree()
    {
        var options = CelumServerFixture.Provider(server.ApiPort, rootNodeId: 1).Options;

        Assert.Equal(["celum_collection_1_all", "celum_collection_2", "celum_collection_3"], options.Select(o => o.Id));
        Assert.Equal("🏠 Products", options[0].DisplayName);
        // Chairs has no subcollections in the fixture library, so it gets no child options. Tables
        // has Drawings (5) under it, so it gets an "_all" option of its own first.
        Assert.Empty(options[1].Children);
        var tables = options[2].Children;
        Assert.Equal(["celum_collection_3_all", "celum_collection_5"], tables.Select(o => o.Id));
        Assert.Equal("📂", tables[0].DisplayName);
        Assert.Equal("Drawings", tables[1].DisplayName);
        Assert.Equal(ImageProviderOptionCapability.Search | ImageProviderOptionCapability.Limit, tables[1].Capabilities);
    }

    [Fact]
    public void Options_without_a_root_node_are_the_top_level_collections()
    {
        var options = CelumServerFixture.Provider(server.ApiPort).Options;

        // Brand sorts before Products by name, which is why Products is options[1] on the next
        // line.
        Assert.Equal(["Brand", "Products"], options.Select(o => o.DisplayName));
        Assert.Equal(["celum_collection_1_all", "celum_collection_2", "celum_collection_3"], options[1].Children.Select(o => o.Id));
    }

    [Fact]
    public void Options_of_an_empty_library_search_everything_and_failures_give_the_error_option()
    {
        // The empty library has no collections, so a single option searches everything. It offers
        // Search without Limit.
        var everything = Assert.Single(CelumServerFixture.Provider(server.EmptyApiPort).Options);
        Assert.Equal("celum_everything", everything.Id);
        Assert.Equal(ImageProviderOptionCapability.Search, everything.Capabilities);

        Assert.Equal("celum_error", Assert.Single(CelumServerFixture.Provider(server.ApiPort, password: "wrong").Options).Id);
        Assert.Equal("celum_error", Assert.Single(CelumServerFixture.Provider(CelumServerFixture.FreePort()).Options).Id);
    }

    [Fact]
    public async Task Search_finds_images_in_the_option_subtree_by_criteria_and_page()
    {
        var provider = CelumServerFixture.Provider(server.ApiPort);
        var products = Find(provider.Options, "celum_collection_1_all");

        // The fixture limits results to 2 a page. The Products subtree holds three images (11, 12,
        // 13), so page 1 has two and page 2 has the third. Asset 14 is a DOCUMENT and asset 15
        // lies under Brand, so neither appears.
        var first = await provider.SearchAsync(null, [products]);
        var second = await provider.SearchAsync(null, [products], 2);
        Assert.Equal(2, first.Count);
        Assert.Equal(["11", "12", "13"], first.Concat(second).Select(a => a.Id).Order());

        // This is Products itself, not its "_all" option, yet Drawings (5) is still searched.
        // "Table price list" (DOCUMENT) and "Table lamp logo" (Brand) fall out, leaving two names
        // in name order.
        var tables = await provider.SearchAsync("table", [Find(provider.Options, "celum_collection_1")]);
        Assert.Equal(["Oak table", "Table blueprint"], tables.Select(a => a.Name));

        // Both a null and an empty option list are rejected with ArgumentNullException;
        // ThrowsAsync needs that exact type.
        await Assert.ThrowsAsync<ArgumentNullException>(() => provider.SearchAsync("table", null));
        await Assert.ThrowsAsync<ArgumentNullException>(() => provider.SearchAsync("table", []));
    }

    [Fact]
    public async Task Get_reads_the_asset_metadata_and_fails_on_a_non_numeric_id()
    {
        var provider = CelumServerFixture.Provider(server.ApiPort);

        var asset = await provider.GetAsync("13");
        // 220 is the byte count the fixture writes for blueprint.tif. Width and height come from
        // the asset's file properties.
        Assert.Equal(("Table blueprint", "blueprint.tif", 220L, 50, 50), (asset.Name, asset.Filename, asset.Filesize, asset.Width, asset.Height));
        Assert.Equal("celum", asset.Provider);
        Assert.EndsWith("/files/blueprint.tif", asset.Thumbnail);

        // ThrowsAsync<Exception> passes only if the exception thrown is exactly Exception, not a
        // subclass.
        await Assert.ThrowsAsync<Exception>(() => provider.GetAsync("abc"));
    }

    [Fact]
    public async Task Url_is_given_for_the_configured_format_and_empty_without_a_rendition()
    {
        var provider = CelumServerFixture.Provider(server.ApiPort, downloadFormatId: 5);

        Assert.EndsWith("/files/blueprint.jpg", await provider.GetUrlAsync("13"));
        Assert.Equal("", await provider.GetUrlAsync("11"));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetUrlAsync("999"));
    }

    [Fact]
    public async Task Download_fetches_web_images_as_they_are_and_others_in_the_normalized_format()
    {
        var provider = CelumServerFixture.Provider(server.ApiPort, normalizedDownloadFormatId: 5);

        // chair.png is fetched as it is, while blueprint.tif comes back as its format-5 rendition.
        // Both are compared byte for byte with the files the fixture wrote.
        var chair = await provider.DownloadAsync("11");
        Assert.Equal(server.FileBytes("chair.png"), chair.Bytes);
        Assert.Equal("image/png", chair.MimeType);

        var blueprint = await provider.DownloadAsync("13");
        Assert.Equal(server.FileBytes("blueprint.jpg"), blueprint.Bytes);
        Assert.Equal("image/jpeg", blueprint.MimeType);
    }
}
