/*
 * Prepares HttpClient instances for the Celum API and performs its GET requests. Configure checks
 * the address and sets Basic authentication, Get turns a JSON body into a model, and Download
 * returns raw bytes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AdaptiveImages.Celum.Api;

internal static class HttpClientExtensions
{
    public static void Configure(this HttpClient httpClient, string apiBaseAddress, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(apiBaseAddress))
        {
            throw new ArgumentNullException(nameof(apiBaseAddress), "API base address must be specified");
        }
        
        // The address must be a host and path without a scheme; https is always added below.
        var regex = new Regex("^(http|https)://");
        if (regex.IsMatch(apiBaseAddress))
        {
            throw new ArgumentException("API base address may not contain schema", nameof(apiBaseAddress));
        }
        
        // The trailing slash makes relative request paths append to the last segment instead of
        // replacing it, for example integration.celum.cloud/content-api/v1/ plus assets.
        if (!apiBaseAddress.EndsWith("/"))
        {
            throw new ArgumentException("API base address must contain a trailing slash", nameof(apiBaseAddress));
        }
        
        httpClient.BaseAddress = new Uri("https://" + apiBaseAddress);
        // Joins username and password with a colon and Base64-encodes them, as the Basic scheme
        // expects.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
    }

    private static readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    
    public static async Task<T> Get<T>(this HttpClient httpClient, string url) where T : new()
    {
        // A non-success status throws HttpRequestException before the body is read. A JSON null
        // gives a new T, and malformed JSON throws.
        var response = await httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();

        var result = JsonSerializer.Deserialize<T>(content, _jsonSerializerOptions);
        return result ?? new T();
    }

    public static async Task<byte[]> Download(this HttpClient httpClient, string url)
    {
        using var response = await httpClient.GetAsync(url);
        
        // Any non-success status throws; the using statement disposes the response either way.
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception("Failed to download image.");
        }

        return await response.Content.ReadAsByteArrayAsync();
    }
}
