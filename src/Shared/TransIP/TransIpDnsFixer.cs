namespace Galvaza.Shared.TransIP;

/// <summary>
/// Puts a domain's DNS settings right: points it at the wanted nameservers.
/// </summary>
public static class TransIpDnsFixer
{
    /// <summary>TransIP's own nameservers, wanted when no other list is given.</summary>
    private static IReadOnlyList<Nameserver> TransIpNameservers { get; } = new[]
    {
        new Nameserver("ns0.transip.net"),
        new Nameserver("ns1.transip.nl"),
        new Nameserver("ns2.transip.eu")
    };

    /// <summary>Reads the domain's nameservers and, when their host names differ from the wanted list, sets the wanted list.</summary>
    public static async Task<DnsFixResult> FixDomainDnsAsync(HttpClient client, string domain, IReadOnlyList<Nameserver>? nameservers)
    {
        IReadOnlyList<Nameserver> wanted = nameservers ?? TransIpNameservers;
        IReadOnlyList<Nameserver> before = await TransIpApiClient.GetNameserversAsync(client, domain);

        static IEnumerable<string> Hosts(IEnumerable<Nameserver> list) => list.Select(n => n.Hostname.Trim().TrimEnd('.').ToLowerInvariant()).Order();
        if (Hosts(before).SequenceEqual(Hosts(wanted)))
            return new DnsFixResult(domain, false, before, before);

        await TransIpApiClient.SetNameserversAsync(client, domain, wanted);
        return new DnsFixResult(domain, true, before, wanted);
    }
}
