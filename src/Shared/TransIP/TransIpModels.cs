using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

/// <summary>A domain in the TransIP account; <see cref="IsLocked"/> is the API's transfer lock.</summary>
public sealed record Domain(
    string Name,
    string? Status,
    [property: JsonPropertyName("isTransferLocked")] bool IsLocked,
    DateOnly? RegistrationDate);

public sealed record DnsEntry(string Name, int Expire, string Type, string Content);

public sealed record DomainAvailability(string DomainName, string Status, IReadOnlyList<string> Actions);

public sealed record Nameserver(string Hostname, string? Ipv4 = null, string? Ipv6 = null);

/// <summary>What <see cref="TransIpDnsFixer.FixDomainDnsAsync"/> found and did.</summary>
public sealed record DnsFixResult(string Domain, bool Changed, IReadOnlyList<Nameserver> Before, IReadOnlyList<Nameserver> After);
