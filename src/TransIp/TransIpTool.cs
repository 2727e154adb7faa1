/*
 * Serves TransIP domain and DNS requests for an AI tool call, or lists stored TransIP profiles
 * without revealing their tokens. ExecuteAsync resolves a token from the argument, then from the
 * named saved profile, then through GetOrPromptTokenAsync, which tries environment variables and
 * finally the optional user callback. The resolved token is passed to SaveConnection before the
 * action runs, after which the switch calls TransIpApiClient or TransIpDnsFixer. Exceptions from
 * the action are returned as text tied to the profile name.
 */
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools.Settings;
using Galvaza.Shared.Json;
using Galvaza.Shared.TransIP;

namespace Galvaza.Shared.AI.Tools.TransIp;

/// <summary>
/// Native AI tool interface for managing TransIP account domains and DNS entries
/// via the official TransIP REST API. Supports token persistence and console prompting.
/// </summary>
public sealed class TransIpTool : IAiTool
{
	/// <summary>
	/// Optional; without it a missing token cannot be prompted for, and the call ends with an error
	/// message.
	/// </summary>
	private readonly IUserCallbackHandler? _userCallbackHandler;

	public TransIpTool(IUserCallbackHandler? userCallbackHandler = null)
	{
		this._userCallbackHandler = userCallbackHandler;
	}

	public string Name => "transip_domain_manager";

	public string Description => "Manages TransIP domains and DNS entries: lists account domains, retrieves DNS records, checks domain availability, or fixes domain DNS settings.";

	public string Group => "TransIP";

	/// <summary>
	/// The schema marks action as required, but a missing action still defaults to list_domains in
	/// ExecuteAsync.
	/// </summary>
	public JsonObject ParametersSchema => new JsonObject
	{
		["type"] = "object",
		["properties"] = new JsonObject
		{
			["action"] = new JsonObject { ["type"] = "string", ["description"] = "Action: 'list_domains', 'get_dns', 'check_availability', 'fix_dns', 'list_saved_connections'." },
			["connectionName"] = new JsonObject { ["type"] = "string", ["description"] = "Name of a saved TransIP connection profile, or custom name to save this token under." },
			["token"] = new JsonObject { ["type"] = "string", ["description"] = "TransIP REST API JWT token. Prompts interactively if omitted and not in environment or settings." },
			["domain"] = new JsonObject { ["type"] = "string", ["description"] = "Domain name for get_dns, check_availability, or fix_dns." }
		},
		["required"] = new JsonArray { "action" }
	};

	public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
	{
		// Only a non-blank string counts; otherwise the action is 'list_domains'. Trimming and
		// lower-casing make ' Get_DNS ' match 'get_dns'.
		string action = arguments.TryGetValue("action", out object? aObj) && aObj is string aStr && !string.IsNullOrWhiteSpace(aStr)
			? aStr.Trim().ToLowerInvariant() : "list_domains";

		GalvazaAiToolsSettings settings = GalvazaAiToolsSettings.Load();

		if (action == "list_saved_connections")
		{
			List<ToolConnectionProfile> transips = settings.Connections.Values.Where(c => string.Equals(c.Type, "TransIP", StringComparison.OrdinalIgnoreCase)).ToList();
			// Reports only whether each profile holds a token, never the token itself.
			return JSonHelper.SaveAsJson(transips.Select(c => new { Name = c.Name, HasToken = !string.IsNullOrWhiteSpace(c.Token) }).ToList(), JSonHelper.Compact);
		}

		// Resolve source token
		string? connName = GetStringArg(arguments, "connectionName");
		// A passed token wins; the saved profile's token is used only when the argument is blank.
		string? token = GetStringArg(arguments, "token") ?? string.Empty;

		if (!string.IsNullOrWhiteSpace(connName) && settings.TryGetConnection(connName, out ToolConnectionProfile? saved) && saved != null)
		{
			if (string.IsNullOrWhiteSpace(token))
				token = saved.Token;
		}

		// Falls back to environment variables and then to the user prompt.
		if (string.IsNullOrWhiteSpace(token))
			token = await GetOrPromptTokenAsync(arguments, cancellationToken);

		// When no source yields a token, the call stops here, before anything is saved or sent.
		if (string.IsNullOrWhiteSpace(token))
			return "Error: TransIP REST API JWT token is required.";

		// Proactively save under profile
		ToolConnectionProfile profile = new ToolConnectionProfile
		{
			Token = token,
			Host = "api.transip.nl"
		};
		// This runs before the switch, so even an unrecognized action needs a token and reaches
		// SaveConnection; the returned Name labels the error message.
		ToolConnectionProfile activeProfile = settings.SaveConnection(connName, "TransIP", profile);

		try
		{
			// Each action that needs a domain checks for it before any API call and returns an
			// error message if it is blank.
			switch (action)
			{
				case "list_domains":
					// list_domains and get_dns hand the raw token to the client, while the other
					// two actions build their own HttpClient from it.
					var domains = await TransIpApiClient.GetDomainsAsync(token);
					// Projects each domain to its name, status, lock flag and registration date.
					return JSonHelper.SaveAsJson(domains.Select(d => new { Name = d.Name, Status = d.Status, IsLocked = d.IsLocked, RegistrationDate = d.RegistrationDate }).ToList(), JSonHelper.Compact);

				case "get_dns":
					string? dnsDomain = GetStringArg(arguments, "domain");
					if (string.IsNullOrWhiteSpace(dnsDomain))
						return "Error: 'domain' argument is required to get DNS entries.";
					IReadOnlyList<DnsEntry> records = await TransIpApiClient.GetDnsEntriesAsync(token, dnsDomain);
					return JSonHelper.SaveAsJson(records, JSonHelper.Compact);

				case "check_availability":
					string? checkDomain = GetStringArg(arguments, "domain");
					if (string.IsNullOrWhiteSpace(checkDomain))
						return "Error: 'domain' argument is required to check availability.";
					// The using block disposes the HttpClient once the result string is built,
					// also when an exception is thrown.
					using (var availClient = TransIpApiClient.CreateHttpClient(token))
					{
						DomainAvailability? avail = await TransIpApiClient.CheckAvailabilityAsync(availClient, checkDomain);
						// A null result is reported as status 'Unknown'.
						return $"Domain '{checkDomain}' availability status: {avail?.Status ?? "Unknown"}";
					}

				case "fix_dns":
					string? fixDomain = GetStringArg(arguments, "domain");
					if (string.IsNullOrWhiteSpace(fixDomain))
						return "Error: 'domain' argument is required for fix_dns.";
					using (var fixClient = TransIpApiClient.CreateHttpClient(token))
					{
						DnsFixResult result = await TransIpDnsFixer.FixDomainDnsAsync(fixClient, fixDomain, null);
						return JSonHelper.SaveAsJson(result, JSonHelper.Compact);
					}

				default:
					// The list here omits list_saved_connections, which was handled before token
					// resolution.
					return $"Unrecognized action '{action}'. Available: list_domains, get_dns, check_availability, fix_dns.";
			}
		}
		catch (Exception ex)
		{
			// activeProfile is assigned before the try, so its Name is available for any API
			// failure.
			return $"TransIP API error on profile '{activeProfile.Name}': {ex.Message}";
		}
	}

	/// <summary>
	/// Returns the first non-blank source, trimmed: the token argument, TRANSIP_TOKEN, TRANSIP_JWT,
	/// then a user answer; otherwise an empty string.
	/// </summary>
	private async Task<string> GetOrPromptTokenAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken)
	{
		if (arguments.TryGetValue("token", out object? tObj) && tObj != null && !string.IsNullOrWhiteSpace(tObj.ToString()))
			return tObj.ToString()!.Trim();

		// TRANSIP_JWT is read only when TRANSIP_TOKEN is not set at all; a TRANSIP_TOKEN that is
		// set but whitespace skips both variables and goes on to the prompt.
		string? envToken = System.Environment.GetEnvironmentVariable("TRANSIP_TOKEN") ?? System.Environment.GetEnvironmentVariable("TRANSIP_JWT");
		if (!string.IsNullOrWhiteSpace(envToken)) return envToken.Trim();

		if (_userCallbackHandler != null)
		{
			UserQuestionRequest request = new UserQuestionRequest
			{
				Header = "TransIP Token Required",
				Question = "Please enter your TransIP REST API JWT token:",
				PromptText = "TransIP JWT Token"
			};

			UserQuestionResult result = await _userCallbackHandler.AskUserAsync(request, cancellationToken);
			// A cancelled or blank answer falls through to the empty result, which ExecuteAsync
			// turns into an error.
			if (!result.WasCancelled && !string.IsNullOrWhiteSpace(result.Response))
				return result.Response!.Trim();
		}

		return string.Empty;
	}

	/// <summary>
	/// Returns null for a missing, null or whitespace value, otherwise the trimmed text of
	/// ToString, so ' Example.com ' becomes 'Example.com' with its letter case kept.
	/// </summary>
	private static string? GetStringArg(Dictionary<string, object?> arguments, string key)
	{
		if (!arguments.TryGetValue(key, out object? obj) || obj == null || string.IsNullOrWhiteSpace(obj.ToString()))
			return null;
		return obj.ToString()!.Trim();
	}
}
