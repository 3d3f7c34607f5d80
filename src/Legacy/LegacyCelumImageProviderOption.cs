/*
 * Carries the folder node an option stands for. Its defaults are a fixed Id and 20 results per
 * page, and the provider sets its own Id on every option it builds.
 */
using AdaptiveImages.Celum.Legacy.Api.Node;
using AdaptiveImages.Providers;

namespace AdaptiveImages.Celum.Legacy;

internal class LegacyCelumImageProviderOption : ImageProviderOption
{
    public LegacyCelumImageProviderOption()
    {
        Id = "celum_cora_search";
        SearchResultPageSize = 20;
    }

    public Node Node { get; set; }
}
