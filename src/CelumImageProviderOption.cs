/*
 * Adds the source collection to an option, so SearchAsync can limit searches to it.
 */
using AdaptiveImages.Providers;

namespace AdaptiveImages.Celum;

internal class CelumImageProviderOption : ImageProviderOption
{
    public Api.Collection.Collection? Collection { get; set; }
}
