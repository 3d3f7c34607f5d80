/*
 * Starts the Celum stand-in server on 127.0.0.1 twice, once on a small library made here and once
 * on an empty one, and builds the provider as a host does: AddCelum, then the container handed to
 * the service locator, then the provider named celum taken from ImageProviderFactory.
 */
using System.Net;
using System.Net.Sockets;
using AdaptiveImages.Configuration;
using AdaptiveImages.Providers;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdaptiveImages.Celum.Tests;

/// <summary>
/// xUnit calls InitializeAsync before the class's tests and DisposeAsync after them.
/// </summary>
public sealed class CelumServerFixture : IAsyncLifetime
{
    // Products (1) holds Chairs (2) and Tables (3), which holds Drawings (5); Brand (4) is a second
    // top-level collection.
    private const string LibraryJson = """
        {
          "collections": [
            { "id": 1, "parentId": 0, "name": { "en": "Products", "de": "Produkte" } },
            { "id": 2, "parentId": 1, "name": { "en": "Chairs", "de": "Stühle" } },
            { "id": 3, "parentId": 1, "name": { "en": "Tables", "de": "Tische" } },
            { "id": 4, "parentId": 0, "name": { "en": "Brand", "de": "Marke" } },
            { "id": 5, "parentId": 3, "name": { "en": "Drawings", "de": "Zeichnungen" } }
          ],
          "assets": [
            { "id": 11, "name": "Red chair", "collection": 2, "file": "chair.png", "category": "IMAGE", "width": 40, "height": 30 },
            { "id": 12, "name": "Oak table", "collection": 3, "file": "table.jpg", "category": "IMAGE", "width": 60, "height": 45 },
            { "id": 13, "name": "Table blueprint", "collection": 5, "file": "blueprint.tif", "category": "IMAGE", "width": 50, "height": 50, "renditions": { "5": "blueprint.jpg" } },
            { "id": 14, "name": "Table price list", "collection": 3, "file": "prices.pdf", "category": "DOCUMENT" },
            { "id": 15, "name": "Table lamp logo", "collection": 4, "file": "lamp.gif", "category": "IMAGE", "width": 3, "height": 3 }
          ]
        }
        """;

    /// <summary>
    /// A new temporary folder per fixture, removed with all its contents in DisposeAsync.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("celum-library").FullName;
    private readonly List<WebApplication> _servers = [];

    /// <summary>
    /// Ports are picked when the fixture is constructed and stay unreserved until StartAsync binds
    /// them.
    /// </summary>
    public int ApiPort { get; } = FreePort();
    public int EmptyApiPort { get; } = FreePort();

    public byte[] FileBytes(string file) => File.ReadAllBytes(Path.Combine(_folder, "library", file));

    public async Task InitializeAsync()
    {
        var library = Directory.CreateDirectory(Path.Combine(_folder, "library")).FullName;
        File.WriteAllText(Path.Combine(library, "library.json"), LibraryJson);
        // The sizes matter to the tests (blueprint.tif must be 220 bytes). Byte i is i*7 plus the
        // name's length, wrapping at 256, so chair.png (9 characters) starts 9, 16, 23.
        foreach (var (file, size) in new[] { ("chair.png", 83), ("table.jpg", 120), ("blueprint.tif", 220), ("blueprint.jpg", 90), ("prices.pdf", 10), ("lamp.gif", 44) })
        {
            File.WriteAllBytes(Path.Combine(library, file), Enumerable.Range(0, size).Select(i => (byte)(i * 7 + file.Length)).ToArray());
        }
        var empty = Directory.CreateDirectory(Path.Combine(_folder, "empty")).FullName;
        File.WriteAllText(Path.Combine(empty, "library.json"), """{ "collections": [], "assets": [] }""");

        _servers.Add(CelumServer.StandInServer.Build(library, ApiPort, FreePort(), "user", "secret"));
        _servers.Add(CelumServer.StandInServer.Build(empty, EmptyApiPort, FreePort(), "user", "secret"));
        foreach (var server in _servers)
        {
            await server.StartAsync();
        }
    }

    /// <summary>
    /// Servers stop before the folder they serve is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var server in _servers)
        {
            await server.StopAsync();
        }
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Registers the host's services and the provider, with two results a page so paging shows.
    /// </summary>
    public static IImageProvider Provider(int apiPort, int? rootNodeId = null, string password = "secret",
        int downloadFormatId = 1, int? normalizedDownloadFormatId = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // A limit of 2 makes three matching images span two pages.
        services.AddSingleton<IAddonSettings>(new AddonSettings { MaxSearchResultSize = 2 });
        services.AddSingleton<ISynchronizedObjectInstanceCache, MemoryObjectInstanceCache>();
        services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri!.IsLoopback
        }));
        // As in the host, the service locator holds no container while services are registered.
        ServiceLocator.Current = null;
        // The address has no scheme and ends in a slash, the form Configure requires in
        // RulesTests.
        services.AddCelum(new CelumSettings("user", password, $"127.0.0.1:{apiPort}/", rootNodeId, downloadFormatId, normalizedDownloadFormatId));
        ServiceLocator.Current = services.BuildServiceProvider();
        // The factory is one static instance, and each call replaces the "celum" entry. That
        // shared state is why the assembly attribute above turns off parallel tests.
        return ImageProviderFactory.Instance["celum"];
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is disposed on return, so the port
        // is free but not held.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
