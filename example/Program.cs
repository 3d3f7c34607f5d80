/*
 * Example host: plays the CMS's part. Registers the host's services and the provider through
 * AddCelum, hands the container to the service locator and runs one command with the provider
 * registered as celum. Settings come from the environment: CELUM_USERNAME, CELUM_PASSWORD,
 * CELUM_ADDRESS (for example 127.0.0.1:5443/), and optionally CELUM_ROOT_NODE_ID,
 * CELUM_DOWNLOAD_FORMAT_ID and CELUM_NORMALIZED_FORMAT_ID.
 * Usage: options | search <optionId> [criteria] [page] | get <id> | url <id> | download <id> <file>
 */
using AdaptiveImages.Celum;
using AdaptiveImages.Configuration;
using AdaptiveImages.Providers;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

static string? Setting(string name) => Environment.GetEnvironmentVariable("CELUM_" + name);
static int? Number(string name) => Setting(name) is { } value ? int.Parse(value) : null;

var services = new ServiceCollection();
services.AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning));
services.AddSingleton<IAddonSettings>(new AddonSettings { MaxSearchResultSize = 20 });
services.AddSingleton<ISynchronizedObjectInstanceCache, MemoryObjectInstanceCache>();
// The stand-in server makes its own certificate at start; trust it on this machine only.
services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
{
    ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri!.IsLoopback
}));

services.AddCelum(new CelumSettings(Setting("USERNAME") ?? "", Setting("PASSWORD") ?? "", Setting("ADDRESS") ?? "",
    Number("ROOT_NODE_ID"), Number("DOWNLOAD_FORMAT_ID") ?? 1, Number("NORMALIZED_FORMAT_ID")));
ServiceLocator.Current = services.BuildServiceProvider();

var provider = ImageProviderFactory.Instance["celum"];

void PrintOptions(IEnumerable<IImageProviderOption> options, string indent)
{
    foreach (var option in options)
    {
        Console.WriteLine($"{indent}{option.Id}  {option.DisplayName}  [{option.Capabilities}]");
        PrintOptions(option.Children, indent + "  ");
    }
}

IImageProviderOption? Find(IEnumerable<IImageProviderOption> options, string id) =>
    options.FirstOrDefault(o => o.Id == id) ?? options.Select(o => Find(o.Children, id)).FirstOrDefault(o => o != null);

void PrintAsset(IImageProviderAsset asset) =>
    Console.WriteLine($"{asset.Id}  {asset.Name}  {asset.Filename}  {asset.Filesize} bytes  {asset.Width}x{asset.Height}  {asset.Thumbnail}");

switch (args.FirstOrDefault())
{
    case "options":
        PrintOptions(provider.Options, "");
        break;
    case "search" when args.Length >= 2:
        var option = Find(provider.Options, args[1]) ?? throw new ArgumentException("No option " + args[1]);
        var page = args.Length > 3 ? int.Parse(args[3]) : (int?)null;
        foreach (var asset in await provider.SearchAsync(args.ElementAtOrDefault(2), [option], page))
            PrintAsset(asset);
        break;
    case "get" when args.Length == 2:
        PrintAsset(await provider.GetAsync(args[1]));
        break;
    case "url" when args.Length == 2:
        Console.WriteLine(await provider.GetUrlAsync(args[1]));
        break;
    case "download" when args.Length == 3:
        var data = await provider.DownloadAsync(args[1]);
        await File.WriteAllBytesAsync(args[2], data.Bytes);
        Console.WriteLine($"{data.MimeType}  {data.Bytes.Length} bytes  {args[2]}");
        break;
    default:
        Console.Error.WriteLine("Usage: options | search <optionId> [criteria] [page] | get <id> | url <id> | download <id> <file>");
        return 2;
}
return 0;
