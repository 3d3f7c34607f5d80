/*
 * Stand-in for the Celum content API: the collection and asset routes the provider calls, computed
 * from library.json in a folder, over HTTPS with Basic credentials and a self-signed certificate
 * made at start, and errors answered with a JSON message; the files themselves are served over plain
 * http on a second port.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CelumServer;

public record LibraryCollection(int Id, int ParentId, Dictionary<string, string> Name);

public record LibraryAsset(int Id, string Name, int Collection, string File, string Category, int Width, int Height,
    Dictionary<int, string>? Renditions);

public record Library(List<LibraryCollection> Collections, List<LibraryAsset> Assets);

public static class StandInServer
{
    public static WebApplication Build(string folder, int apiPort, int filePort, string username, string password)
    {
        var library = JsonSerializer.Deserialize<Library>(File.ReadAllText(Path.Combine(folder, "library.json")), JsonSerializerOptions.Web)!;
        var files = library.Assets.SelectMany(a => a.Renditions?.Values.Append(a.File) ?? [a.File]).ToHashSet();
        var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, apiPort, listen => listen.UseHttps(certificate));
            kestrel.Listen(IPAddress.Loopback, filePort);
        });
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (context.Connection.LocalPort == apiPort && context.Request.Headers.Authorization != credentials)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { message = "Bad credentials" });
                return;
            }
            await next();
        });

        LibraryCollection? CollectionById(int id) => library.Collections.FirstOrDefault(c => c.Id == id);

        // The collections from the top level down to the given one; empty for an unknown id.
        List<LibraryCollection> PathOf(int id)
        {
            var path = new List<LibraryCollection>();
            for (var collection = CollectionById(id); collection != null; collection = CollectionById(collection.ParentId))
                path.Insert(0, collection);
            return path;
        }

        bool InCollection(int collectionId, int parentId, bool recursive) =>
            recursive ? PathOf(collectionId).Any(c => c.Id == parentId) : collectionId == parentId;

        string FileLink(string file) => $"http://127.0.0.1:{filePort}/files/{Uri.EscapeDataString(file)}";

        object CollectionJson(LibraryCollection c) => new
        {
            id = c.Id,
            parentId = c.ParentId,
            name = c.Name,
            hasChildren = library.Collections.Any(x => x.ParentId == c.Id),
            path = new { pathSegments = PathOf(c.Id).Select(s => new { collectionId = s.Id, collectionName = s.Name }) }
        };

        object AssetJson(LibraryAsset a) => new
        {
            id = a.Id,
            name = a.Name,
            currentVersion = new
            {
                name = a.File,
                filesize = new FileInfo(Path.Combine(folder, a.File)).Length,
                filename = a.File,
                fileExtension = Path.GetExtension(a.File).TrimStart('.'),
                previewUrls = new Dictionary<string, string> { ["THUMB"] = FileLink(a.File), ["LARGE"] = FileLink(a.File), ["PREVIEW"] = FileLink(a.File) }
            },
            fileProperties = new[] { new { name = "width", value = a.Width }, new { name = "height", value = a.Height } }
        };

        var api = app.MapGroup("").RequireHost($"*:{apiPort}");

        api.MapGet("/collections", (int? parentId, bool? recursive, int? size, int? page) =>
        {
            var found = parentId is { } parent
                ? library.Collections.Where(c => InCollection(c.ParentId, parent, recursive == true))
                : library.Collections;
            return Page(found.OrderBy(c => c.Name.GetValueOrDefault("en"), StringComparer.OrdinalIgnoreCase).Select(CollectionJson), page, size);
        });

        api.MapGet("/collections/{id:int}", (int id) =>
            CollectionById(id) is { } c ? Results.Ok(CollectionJson(c)) : Results.NotFound(new { message = "No such collection" }));

        api.MapPost("/assets/search", (JsonElement request) =>
        {
            IEnumerable<LibraryAsset> found = library.Assets;
            foreach (var filter in request.GetProperty("filter").GetProperty("filters").EnumerateArray())
            {
                switch (filter.GetProperty("type").GetString())
                {
                    case "ASSET_FILE_CATEGORY":
                        var categories = filter.GetProperty("values").EnumerateArray().Select(v => v.GetString()).ToList();
                        found = found.Where(a => categories.Contains(a.Category));
                        break;
                    case "ASSET_FULLTEXT":
                        var phrase = filter.GetProperty("text").GetString() ?? "";
                        found = found.Where(a => a.Name.Contains(phrase, StringComparison.OrdinalIgnoreCase));
                        break;
                    case "ASSET_PARENT_ID":
                        var parents = filter.GetProperty("values").EnumerateArray().Select(v => v.GetInt32()).ToList();
                        var recursive = filter.TryGetProperty("recursive", out var r) && r.ValueKind == JsonValueKind.True;
                        found = found.Where(a => parents.Any(p => InCollection(a.Collection, p, recursive)));
                        break;
                }
            }
            var pagination = request.TryGetProperty("pagination", out var p) && p.ValueKind == JsonValueKind.Object ? p : (JsonElement?)null;
            return Page(found.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Select(AssetJson),
                pagination?.GetProperty("page").GetInt32(), pagination?.GetProperty("size").GetInt32());
        });

        api.MapGet("/assets/{id:int}", (int id) =>
            library.Assets.FirstOrDefault(a => a.Id == id) is { } a ? Results.Ok(AssetJson(a)) : Results.NotFound(new { message = "No such asset" }));

        // Format 1 is the original file; another format gives the asset's rendition in it, or an empty url.
        api.MapGet("/assets/{id:int}/download", (int id, int downloadFormatId) =>
        {
            if (library.Assets.FirstOrDefault(a => a.Id == id) is not { } asset)
                return Results.NotFound(new { message = "No such asset" });
            var file = downloadFormatId == 1 ? asset.File : asset.Renditions?.GetValueOrDefault(downloadFormatId);
            return Results.Ok(new { url = file == null ? "" : FileLink(file), filename = file ?? asset.File });
        });

        app.MapGet("/files/{name}", (string name) => files.Contains(name)
                ? Results.File(Path.GetFullPath(Path.Combine(folder, name)), "application/octet-stream")
                : Results.NotFound())
            .RequireHost($"*:{filePort}");

        return app;
    }

    // Pages start at 1; without a page or size, page 1 of 20 is given.
    private static object Page(IEnumerable<object> items, int? page, int? size)
    {
        var all = items.ToList();
        int number = page ?? 1, count = size ?? 20;
        return new { totalElements = all.Count, hasNext = number * count < all.Count, content = all.Skip((number - 1) * count).Take(count) };
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
