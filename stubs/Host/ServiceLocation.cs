/*
 * Stand-in for the host (EPiServer CMS): the service locator that holds the container the host
 * hands it, and Injected<T>, which resolves T from that container each time Service is read.
 */
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class ServiceLocator
{
    public static IServiceProvider? Current { get; set; }
}

public struct Injected<T> where T : notnull
{
    public readonly T Service => (ServiceLocator.Current ?? throw new InvalidOperationException("No service locator set."))
        .GetRequiredService<T>();
}
