using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace AdaptiveImages.Celum.Legacy.Api
{
    internal static class LegacyHttpClientExtensions
    {
        public static void Configure(this HttpClient httpClient,
            string apiBaseAddress, LegacyApiCredentials apiCredentials)
        {
            if (string.IsNullOrWhiteSpace(apiBaseAddress))
                throw new ArgumentNullException(nameof(apiBaseAddress), "API base address must be specified");
            if (new Regex("^(http|https)://").IsMatch(apiBaseAddress))
                throw new ArgumentException("API base address may not contain schema", nameof(apiBaseAddress));
            if (!apiBaseAddress.EndsWith("/"))
                throw new ArgumentException("API base address must contain a trailing slash", nameof(apiBaseAddress));
            httpClient.BaseAddress = new Uri("https://" + apiBaseAddress);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(apiCredentials.Schema, apiCredentials.ApiKey);
        }
    }
}
