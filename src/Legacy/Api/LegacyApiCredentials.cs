/*
 * Pairs an API key with the authorization scheme it is sent under, which is celumApiKey unless
 * changed.
 */
namespace AdaptiveImages.Celum.Legacy.Api
{
    public class LegacyApiCredentials
    {
        public string Schema { get; set; } = "celumApiKey";

        public LegacyApiCredentials(string apiKey)
        {
            ApiKey = apiKey;
        }

        public string ApiKey { get; set; }
    }
}
