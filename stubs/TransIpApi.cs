// Stand-in for the TransIP REST API v6, not the real service: accounts read from a JSON data file
// (their token, and domains with status, lock, registration date, DNS entries and nameservers),
// kept in memory, so a PUT of nameservers shows in a later GET until the app stops.

using System.Text.Json;
using Galvaza.Shared.TransIP;

namespace Galvaza.StandIns;

public static class TransIpApi
{
    private sealed record Account(string Token, List<AccountDomain> Domains);

    private sealed class AccountDomain
    {
        public string Name { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public bool IsTransferLocked { get; init; }
        public string RegistrationDate { get; init; } = string.Empty;
        public List<DnsEntry> DnsEntries { get; init; } = new();
        public List<Nameserver> Nameservers { get; set; } = new();
    }

    private sealed record AccountFile(List<Account> Accounts);

    private sealed record NameserversBody(List<Nameserver> Nameservers);

    public static void MapTransIpApi(this WebApplication app, string accountFile)
    {
        var gate = new object();
        List<Account> accounts = JsonSerializer.Deserialize<AccountFile>(File.ReadAllText(accountFile), JsonSerializerOptions.Web)!.Accounts;

        IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

        // Runs the handler on the account the Bearer token names (401 for any other token), and for a domain
        // route on that account's domain (404 when the account does not hold it).
        IResult WithAccount(HttpContext http, Func<Account, IResult> handle)
        {
            string header = http.Request.Headers.Authorization.ToString();
            lock (gate)
            {
                Account? account = accounts.FirstOrDefault(a => header == $"Bearer {a.Token}");
                return account == null ? Error(401, "Your access token is invalid.") : handle(account);
            }
        }

        IResult WithDomain(HttpContext http, string name, Func<AccountDomain, IResult> handle) => WithAccount(http, account =>
        {
            AccountDomain? domain = account.Domains.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            return domain == null ? Error(404, $"Domain with name '{name}' not found") : handle(domain);
        });

        var v6 = app.MapGroup("/v6");

        v6.MapGet("/domains", (HttpContext http) => WithAccount(http, account => Results.Ok(new
        {
            domains = account.Domains.Select(d => new { d.Name, d.Status, d.IsTransferLocked, d.RegistrationDate })
        })));

        v6.MapGet("/domains/{name}/dns", (HttpContext http, string name) =>
            WithDomain(http, name, domain => Results.Ok(new { dnsEntries = domain.DnsEntries })));

        v6.MapGet("/domains/{name}/nameservers", (HttpContext http, string name) =>
            WithDomain(http, name, domain => Results.Ok(new { nameservers = domain.Nameservers })));

        v6.MapPut("/domains/{name}/nameservers", (HttpContext http, string name, NameserversBody body) =>
            WithDomain(http, name, domain =>
            {
                if (body.Nameservers.Count == 0)
                    return Error(406, "At least one nameserver is required.");
                domain.Nameservers = body.Nameservers;
                return Results.NoContent();
            }));

        v6.MapGet("/domain-availability/{name}", (HttpContext http, string name) => WithAccount(http, _ =>
        {
            bool held = accounts.Any(a => a.Domains.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)));
            return Results.Ok(new
            {
                availability = new { domainName = name, status = held ? "notfree" : "free", actions = held ? Array.Empty<string>() : new[] { "register" } }
            });
        }));
    }
}
