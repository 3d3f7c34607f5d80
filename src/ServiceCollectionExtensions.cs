/*
 * Registers the Celum services and settings, gives both typed HTTP clients the same base address
 * and Basic credentials, and adds one CelumImageProvider to the shared provider factory.
 */
using System.Net.Http.Headers;
using AdaptiveImages.Celum.Api;
using AdaptiveImages.Celum.Api.Asset;
using AdaptiveImages.Celum.Api.Collection;
using AdaptiveImages.Providers;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AdaptiveImages.Celum;

public static class ServiceCollectionExtensions
{
    private static readonly Injected<ILogger<CelumImageProvider>> _logger;

    public static IServiceCollection AddCelum(this IServiceCollection services, CelumSettings settings)
    {
        services.AddSingleton<AssetService>();
        services.AddSingleton<CollectionService>();
        // The service locator is not built during registration, so the warning is logged when the
        // settings are first resolved.
        services.AddSingleton(_ =>
        {
            if (!settings.RootNodeId.HasValue)
            {
                // This is only a warning: without a root, the provider builds its tree from all
                // top-level collections.
                _logger.Service.LogWarning("No root node ID set for Celum integration. Retrieving all root-level collections can be very time-consuming.");
            }
            return settings;
        });

        void SetupHttpClient(HttpClient client)
        {
            client.Configure(settings.ApiBaseAddress, settings.Username, settings.Password);
        }

        // Configure runs on each typed client, so invalid address settings throw when a client is
        // created, not during this call.
        services.AddHttpClient<AssetService>(SetupHttpClient);
        services.AddHttpClient<CollectionService>(SetupHttpClient);
        // The provider is created with new; its Injected fields resolve services only when they
        // are used.
        ImageProviderFactory.Instance.Register(new CelumImageProvider());
        return services;
    }
}
