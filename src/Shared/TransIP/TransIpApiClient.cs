using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Calls TransIP's REST API v6 with a Bearer JWT. API errors throw with the API's message.
/// </summary>
public static class TransIpApiClient
{
    /// <summary>The API's base address; TransIP's own unless set otherwise.</summary>
    public static string BaseAddress { get; set; } = "https://api.transip.nl/v6/";

    /// <summary>
    /// The caller owns and disposes the returned client.
    /// </summary>
    public static HttpClient CreateHttpClient(string token)
    {
        // The base address is read at each call. The trailing slash keeps relative paths under v6:
        // without it, "…/v6" plus "domains" resolves to "…/domains".
        var client = new HttpClient { BaseAddress = new Uri(BaseAddress.TrimEnd('/') + "/") };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task<IReadOnlyList<Domain>> GetDomainsAsync(string token)
    {
        using HttpClient client = CreateHttpClient(token);
        // A response without a "domains" property gives an empty list.
        return await GetAsync<List<Domain>>(client, "domains", "domains") ?? new List<Domain>();
    }

    public static async Task<IReadOnlyList<DnsEntry>> GetDnsEntriesAsync(string token, string domain)
    {
        using HttpClient client = CreateHttpClient(token);
        // Escaping keeps the domain a single path segment.
        return await GetAsync<List<DnsEntry>>(client, $"domains/{Uri.EscapeDataString(domain)}/dns", "dnsEntries") ?? new List<DnsEntry>();
    }

    public static Task<DomainAvailability?> CheckAvailabilityAsync(HttpClient client, string domain)
        => GetAsync<DomainAvailability>(client, $"domain-availability/{Uri.EscapeDataString(domain)}", "availability");

    internal static async Task<IReadOnlyList<Nameserver>> GetNameserversAsync(HttpClient client, string domain)
        => await GetAsync<List<Nameserver>>(client, $"domains/{Uri.EscapeDataString(domain)}/nameservers", "nameservers") ?? new List<Nameserver>();

    internal static async Task SetNameserversAsync(HttpClient client, string domain, IReadOnlyList<Nameserver> nameservers)
    {
        using HttpResponseMessage response = await client.PutAsJsonAsync($"domains/{Uri.EscapeDataString(domain)}/nameservers", new { nameservers }, JsonSerializerOptions.Web);
        await EnsureSuccessAsync(response);
    }

    /// <summary>GETs a path and reads the named property of the JSON object it returns.</summary>
    private static async Task<T?> GetAsync<T>(HttpClient client, string path, string property)
    {
        using HttpResponseMessage response = await client.GetAsync(path);
        await EnsureSuccessAsync(response);
        JsonNode? body = await response.Content.ReadFromJsonAsync<JsonNode>();
        // A missing or JSON-null property gives default for T.
        return body?[property] is JsonNode node ? node.Deserialize<T>(JsonSerializerOptions.Web) : default;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;
        string text = await response.Content.ReadAsStringAsync();
        string? message = null;
        try
        {
            // The API's "error" text is used when present. A body that is not JSON falls through
            // to the generic message below.
            message = JsonNode.Parse(text)?["error"]?.GetValue<string>();
        }
        catch (JsonException)
        {
        }
        // The status code goes on the exception even when the API's own message is used.
        throw new HttpRequestException(message ?? $"TransIP API returned {(int)response.StatusCode} ({response.StatusCode}).", null, response.StatusCode);
    }
}
