/*
 * Runs one network action chosen by 'action': DNS resolution, ICMP ping, a TCP connect test, a
 * public-address lookup, an HTTP GET or POST, or a regex-based summary of a web page. Every HTTP
 * action goes through a single static HttpClient that all instances share. Host-based actions read
 * their input through GetStringArg and normalize it with CleanHost. Results are serialized with
 * JSonHelper.SaveAsJson using JSonHelper.Compact. Exceptions raised inside an action are caught
 * and returned as a message that names the action.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Network;

public sealed class NetworkWebTool : IAiTool
{
    /// <summary>
    /// Static, so one handler and its connections are reused across every call and instance. The
    /// 20-second Timeout applies to each request, and redirects are followed automatically.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// A static constructor runs once, before the type is first used, so the User-Agent header is
    /// added to the shared client a single time rather than once per instance.
    /// </summary>
    static NetworkWebTool()
    {
        SharedHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Galvaza.Shared.AI-NetworkWebTool/1.0 (Windows NT 10.0; Win64; x64)");
    }

    public string Name => "internet_web_utility";
    public string Description => "Performs internet and network tasks: DNS lookups, ICMP ping, TCP port checks, public IP lookups, HTTP GET/POST requests, and webpage content analysis (title, links, images, text extraction).";
    public string Group => "Internet";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Action: 'dns_lookup', 'ping', 'port_check', 'public_ip', 'http_get', 'http_post', 'analyze_webpage'." },
            ["host"] = new JsonObject { ["type"] = "string", ["description"] = "Hostname or IP address for dns_lookup, ping, or port_check." },
            ["port"] = new JsonObject { ["type"] = "integer", ["description"] = "TCP port number for port_check (default 80 or 443)." },
            ["url"] = new JsonObject { ["type"] = "string", ["description"] = "Target URL for http_get, http_post, or analyze_webpage." },
            ["body"] = new JsonObject { ["type"] = "string", ["description"] = "Request payload body for http_post." },
            ["contentType"] = new JsonObject { ["type"] = "string", ["description"] = "Content type for http_post (default 'application/json' or 'text/plain')." }
        },
        ["required"] = new JsonArray { "action" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        // A missing or blank action defaults to dns_lookup.
        var action = (arguments.TryGetValue("action", out var actObj) && actObj is string s && !string.IsNullOrWhiteSpace(s))
                     ? s.Trim().ToLowerInvariant()
                     : "dns_lookup";

        try
        {
            switch (action)
            {
                case "dns_lookup":
                {
                    var host = GetStringArg(arguments, "host") ?? GetStringArg(arguments, "url") ?? "galvaza.org";
                    host = CleanHost(host);

                    // The reported host is hostEntry.HostName from the resolver, which can differ
                    // from the name that was passed in.
                    var hostEntry = await Dns.GetHostEntryAsync(host, cancellationToken);
                    var ips = hostEntry.AddressList.Select(ip => ip.ToString()).ToList();

                    return JSonHelper.SaveAsJson(new
                    {
                        host = hostEntry.HostName,
                        aliases = hostEntry.Aliases,
                        ip_addresses = ips
                    }, JSonHelper.Compact);
                }

                case "ping":
                {
                    var host = GetStringArg(arguments, "host") ?? GetStringArg(arguments, "url") ?? "galvaza.org";
                    host = CleanHost(host);

                    using var ping = new System.Net.NetworkInformation.Ping();
                    // Waits up to 4000 ms. A timeout appears in the Status field rather than as an
                    // exception, and the other fields then reflect that failed reply.
                    var reply = await ping.SendPingAsync(host, 4000);

                    return JSonHelper.SaveAsJson(new
                    {
                        host,
                        status = reply.Status.ToString(),
                        round_trip_ms = reply.RoundtripTime,
                        target_ip = reply.Address?.ToString() ?? "Unknown",
                        ttl = reply.Options?.Ttl
                    }, JSonHelper.Compact);
                }

                case "port_check":
                {
                    // Without a host or url, the check targets the loopback address.
                    var host = GetStringArg(arguments, "host") ?? GetStringArg(arguments, "url") ?? "127.0.0.1";
                    host = CleanHost(host);

                    int port = 80;
                    // The port is parsed from ToString, so both the integer 443 and the string
                    // "443" work. Zero, negative or unparsable values keep 80.
                    if (arguments.TryGetValue("port", out var pObj) && pObj != null && int.TryParse(pObj.ToString(), out var pVal) && pVal > 0)
                        port = pVal;

                    using var client = new TcpClient();
                    // The connection attempt is raced against a 3-second delay, and whichever task
                    // finishes first decides the result.
                    var connectTask = client.ConnectAsync(host, port, cancellationToken).AsTask();
                    var timeoutTask = Task.Delay(3000, cancellationToken);

                    var finished = await Task.WhenAny(connectTask, timeoutTask);
                    // A refused connection completes connectTask first but leaves the client
                    // unconnected, so client.Connected is also required before reporting the port
                    // as open.
                    bool isOpen = finished == connectTask && client.Connected;

                    return JSonHelper.SaveAsJson(new
                    {
                        host,
                        port,
                        is_open = isOpen,
                        result_hint = isOpen ? "Open" : "Closed or Timed Out"
                    }, JSonHelper.Compact);
                }

                case "public_ip":
                {
                    // The remote service's response body is returned as received, without being
                    // wrapped in this tool's JSON.
                    return await SharedHttpClient.GetStringAsync("http://ip-api.com/json/", cancellationToken);
                }

                case "http_get":
                {
                    var url = GetStringArg(arguments, "url");
                    if (string.IsNullOrWhiteSpace(url))
                        return "Error: 'url' parameter is required for http_get.";

                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        url = "https://" + url;

                    // By default GetAsync finishes only after the whole body is buffered, so the
                    // measured latency includes the download. The read that follows comes from
                    // that buffer.
                    var sw = Stopwatch.StartNew();
                    using var response = await SharedHttpClient.GetAsync(url, cancellationToken);
                    sw.Stop();

                    var body = await response.Content.ReadAsStringAsync(cancellationToken);

                    return JSonHelper.SaveAsJson(new
                    {
                        url,
                        status_code = (int)response.StatusCode,
                        status_text = response.StatusCode.ToString(),
                        latency_ms = sw.ElapsedMilliseconds,
                        headers = response.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value)),
                        body_content = body.Length > 2000 ? body.Substring(0, 2000) + "\n... [Content Truncated]" : body
                    }, JSonHelper.Compact);
                }

                case "http_post":
                {
                    var url = GetStringArg(arguments, "url");
                    if (string.IsNullOrWhiteSpace(url))
                        return "Error: 'url' parameter is required for http_post.";

                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        url = "https://" + url;

                    var payload = GetStringArg(arguments, "body") ?? string.Empty;
                    // Without a 'contentType' argument, the payload is sent as application/json.
                    var contentType = GetStringArg(arguments, "contentType") ?? "application/json";

                    // The payload is encoded as UTF-8 with the given media type.
                    using var content = new StringContent(payload, Encoding.UTF8, contentType);
                    var sw = Stopwatch.StartNew();
                    using var response = await SharedHttpClient.PostAsync(url, content, cancellationToken);
                    sw.Stop();

                    var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

                    return JSonHelper.SaveAsJson(new
                    {
                        url,
                        status_code = (int)response.StatusCode,
                        status_text = response.StatusCode.ToString(),
                        latency_ms = sw.ElapsedMilliseconds,
                        response_body = responseBody.Length > 2000 ? responseBody.Substring(0, 2000) + "\n... [Content Truncated]" : responseBody
                    }, JSonHelper.Compact);
                }

                case "analyze_webpage":
                {
                    var url = GetStringArg(arguments, "url");
                    if (string.IsNullOrWhiteSpace(url))
                        return "Error: 'url' parameter is required for analyze_webpage.";

                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        url = "https://" + url;

                    // Unlike http_get, GetStringAsync throws on a non-success status, so such
                    // pages end in the catch block with an error message.
                    var html = await SharedHttpClient.GetStringAsync(url, cancellationToken);

                    // 1. Extract title
                    var titleMatch = Regex.Match(html, @"<title\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    // Singleline lets the title span several lines. If no title element is found,
                    // "Untitled Page" is used.
                    var title = titleMatch.Success ? titleMatch.Groups[1].Value.Trim() : "Untitled Page";

                    // 2. Extract Metadata description
                    var descMatch = Regex.Match(html, @"<meta\s+name=[""']description[""']\s+content=[""'](.*?)[""']", RegexOptions.IgnoreCase);
                    // Only tags that put name="description" before content match. Tags with the
                    // attributes the other way round leave the description empty.
                    var description = descMatch.Success ? descMatch.Groups[1].Value.Trim() : string.Empty;

                    // 3. Extract links (first 20)
                    var links = new List<string>();
                    // Only absolute http or https links are captured, so relative hrefs are
                    // skipped.
                    var linkMatches = Regex.Matches(html, @"href=[""'](https?://[^""']+)[""']", RegexOptions.IgnoreCase);
                    foreach (Match m in linkMatches)
                    {
                        var href = m.Groups[1].Value;
                        if (!links.Contains(href)) links.Add(href);
                        // Duplicates are dropped, and the scan stops after 20 unique links.
                        if (links.Count >= 20) break;
                    }

                    // 4. Extract images (first 20)
                    var images = new List<string>();
                    // Image URLs must be absolute and end in a listed extension followed directly
                    // by the closing quote, so "a.png?v=2" is not matched.
                    var imgMatches = Regex.Matches(html, @"src=[""'](https?://[^""']+\.(?:png|jpg|jpeg|gif|webp|svg))[""']", RegexOptions.IgnoreCase);
                    foreach (Match m in imgMatches)
                    {
                        var src = m.Groups[1].Value;
                        if (!images.Contains(src)) images.Add(src);
                        if (images.Count >= 20) break;
                    }

                    // 5. Text content sample
                    var cleanText = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    // Script and style blocks are removed with their contents first, so their code
                    // does not leak into the text. Each remaining tag is then replaced by a space,
                    // so words on either side of a tag do not run together.
                    cleanText = Regex.Replace(cleanText, @"<.*?>", " ", RegexOptions.Singleline);
                    // Runs of whitespace collapse to single spaces before the sample is cut to
                    // 1500 characters.
                    cleanText = Regex.Replace(cleanText, @"\s+", " ").Trim();

                    return JSonHelper.SaveAsJson(new
                    {
                        url,
                        title,
                        meta_description = description,
                        extracted_links = links,
                        extracted_images = images,
                        text_sample = cleanText.Length > 1500 ? cleanText.Substring(0, 1500) + "..." : cleanText
                    }, JSonHelper.Compact);
                }

                default:
                    // Unknown actions get a message listing the valid ones instead of an
                    // exception.
                    return $"Unrecognized action '{action}'. Available: dns_lookup, ping, port_check, public_ip, http_get, http_post, analyze_webpage.";
            }
        }
        catch (Exception ex)
        {
            // The action is included so that the caller can tell which operation failed.
            return $"Network/Web error ({action}): {ex.Message}";
        }
    }

    private static string CleanHost(string host)
    {
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(7);
        if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(8);
        int slashIndex = host.IndexOf('/');
        if (slashIndex >= 0) host = host.Substring(0, slashIndex);
        int colonIndex = host.IndexOf(':');
        if (colonIndex >= 0 && IPAddress.TryParse(host, out var ipv6)) return ipv6.ToString();
        if (colonIndex >= 0) host = host.Substring(0, colonIndex);
        return host.Trim();
    }

    /// <summary>
    /// Returns the trimmed ToString of the value, or null when the key is missing, the value is
    /// null or its text is blank. The null result is what lets callers chain fallbacks with ??.
    /// </summary>
    private static string? GetStringArg(Dictionary<string, object> arguments, string key)
    {
        if (arguments.TryGetValue(key, out var val) && val != null && !string.IsNullOrWhiteSpace(val.ToString()))
            return val.ToString()!.Trim();
        return null;
    }
}
