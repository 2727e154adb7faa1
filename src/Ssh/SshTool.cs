/*
 * Runs one shell command, or a login check, on a remote host over SSH for an AI tool call, or
 * lists stored SSH profiles. ExecuteAsync reads the action, loads settings, and builds connection
 * details in three layers: explicit arguments first, then the named saved profile for any blank
 * field, then user prompts through the optional callback handler. Once host, username and password
 * are all non-blank, it calls SaveConnection before opening the client, so that call happens even
 * when the connection later fails. Errors raised while connecting or running are returned as text
 * rather than thrown.
 */
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools.Settings;
using Galvaza.Shared.Json;
using Galvaza.Shared.SSH;

namespace Galvaza.Shared.AI.Tools.Ssh;

/// <summary>
/// Native AI tool interface for executing commands on a Linux host via SSH
/// with support for superuser (sudo) elevation.
/// Supports local persistence of host details and interactive console prompting.
/// </summary>
public sealed class SshTool : IAiTool
{
	/// <summary>
	/// Optional; when null, missing connection details cannot be prompted for, and PromptArgAsync
	/// returns an empty string.
	/// </summary>
	private readonly IUserCallbackHandler? _userCallbackHandler;

	public SshTool(IUserCallbackHandler? userCallbackHandler = null)
	{
		this._userCallbackHandler = userCallbackHandler;
	}

	public string Name => "ssh_client";

	public string Description => "Executes remote commands on a Linux/SSH server via SSH, with optional superuser (sudo) privilege elevation. Requests missing host or credentials interactively if needed.";

	public string Group => "SSH";

	/// <summary>
	/// Only command is marked required, yet list_saved_connections returns before command is read,
	/// and test_connection runs its own fixed commands instead.
	/// </summary>
	public JsonObject ParametersSchema => new JsonObject
	{
		["type"] = "object",
		["properties"] = new JsonObject
		{
			["connectionName"] = new JsonObject { ["type"] = "string", ["description"] = "Name of a saved SSH connection profile, or custom name to save this SSH connection under." },
			["host"] = new JsonObject { ["type"] = "string", ["description"] = "SSH host address or IP." },
			["username"] = new JsonObject { ["type"] = "string", ["description"] = "SSH username." },
			["password"] = new JsonObject { ["type"] = "string", ["description"] = "SSH password." },
			["port"] = new JsonObject { ["type"] = "integer", ["description"] = "SSH port (default 22)." },
			["command"] = new JsonObject { ["type"] = "string", ["description"] = "Command or script to execute on the remote host." },
			["asSudo"] = new JsonObject { ["type"] = "boolean", ["description"] = "Set to true to execute command elevated as root via sudo." },
			["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'execute' (runs command), 'test_connection' (verifies SSH login), 'list_saved_connections'." }
		},
		["required"] = new JsonArray { "command" }
	};

	public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
	{
		// Only a non-blank string counts; a missing, blank or non-string value means 'execute'.
		// The value is trimmed and lower-cased, so ' Test_Connection ' matches. Any action other
		// than the two special ones also runs the command.
		string action = arguments.TryGetValue("action", out object? aObj) && aObj is string aStr && !string.IsNullOrWhiteSpace(aStr)
			? aStr.Trim().ToLowerInvariant() : "execute";

		// Settings are reloaded on every call, so profiles saved by earlier calls are visible
		// here.
		GalvazaAiToolsSettings settings = GalvazaAiToolsSettings.Load();

		if (action == "list_saved_connections")
		{
			List<ToolConnectionProfile> ssh = settings.Connections.Values.Where(c => string.Equals(c.Type, "SSH", StringComparison.OrdinalIgnoreCase)).ToList();
			// Projects each SSH profile to name, host, port and username, leaving Password out of
			// the result.
			return JSonHelper.SaveAsJson(ssh.Select(c => new { Name = c.Name, Host = c.Host, Port = c.Port, Username = c.Username }).ToList(), JSonHelper.Compact);
		}

		// Resolve source args
		string? connName = GetStringArg(arguments, "connectionName");
		// GetStringArg returns null for blank input; coalescing to empty lets the blank checks
		// below treat missing and blank alike.
		string? host = GetStringArg(arguments, "host") ?? string.Empty;
		string? username = GetStringArg(arguments, "username") ?? string.Empty;
		string? password = GetStringArg(arguments, "password") ?? string.Empty;
		int port = 22;

		// Going through ToString accepts both numbers and numeric strings; for example 2222 or
		// "2222" gives 2222, while 0, -5 or "abc" leave the port at 22.
		if (arguments.TryGetValue("port", out object? pObj) && pObj != null && int.TryParse(pObj.ToString(), out int parsedP) && parsedP > 0)
			port = parsedP;

		// Saved values only fill fields that are still blank, so an explicit host or password
		// overrides the stored one field by field.
		if (!string.IsNullOrWhiteSpace(connName) && settings.TryGetConnection(connName, out ToolConnectionProfile? saved) && saved != null)
		{
			if (string.IsNullOrWhiteSpace(host)) host = saved.Host;
			if (string.IsNullOrWhiteSpace(username)) username = saved.Username;
			if (string.IsNullOrWhiteSpace(password)) password = saved.Password;
			// This is keyed on the key being present, not on it being valid: a passed port that
			// failed to parse still blocks the saved port and keeps 22.
			if (!arguments.ContainsKey("port") && saved.Port > 0) port = saved.Port;
		}

		// Interactive Prompting
		if (string.IsNullOrWhiteSpace(host))
			host = await PromptArgAsync("host", "SSH Host / IP", cancellationToken);
		// Prompts run in the order host, username, password, each only if that value is still
		// blank; a declined prompt yields an empty string.
		if (string.IsNullOrWhiteSpace(username))
			username = await PromptArgAsync("username", "SSH Username", cancellationToken);
		if (string.IsNullOrWhiteSpace(password))
			password = await PromptArgAsync("password", "SSH Password", cancellationToken);

		// Reached with a blank value when no handler exists or the user cancelled; nothing is
		// saved and no connection is attempted in that case.
		if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
			return "Error: Missing required SSH connection details (host, username, password).";

		// Name and Type stay empty here; connName and "SSH" are passed to SaveConnection alongside
		// this profile.
		ToolConnectionProfile profile = new ToolConnectionProfile
		{
			Host = host,
			Port = port,
			Username = username,
			Password = password
		};

		// The returned profile's Name labels every later message, including the one in the catch
		// block, which is why it is obtained before the try.
		ToolConnectionProfile activeProfile = settings.SaveConnection(connName, "SSH", profile);

		// bool.TryParse on the text form accepts true or false in any letter case; values such as
		// 1 or "yes" count as false.
		bool useSudo = arguments.TryGetValue("asSudo", out object? sObj) && sObj != null && bool.TryParse(sObj.ToString(), out bool parsedS) && parsedS;
		// A missing or null command falls back to 'uname -a'.
		string command = arguments.TryGetValue("command", out object? cmdObj) && cmdObj != null ? cmdObj.ToString() ?? "uname -a" : "uname -a";

		try
		{
			// The client is disposed when the block exits, including when an exception is thrown.
			using var ssh = new SshSuperUserClient(host, username, password, port);

			if (action == "test_connection")
			{
				// test_connection ignores the command and asSudo arguments and reports identity
				// both without and with sudo.
				string echoRes = ssh.ExecuteCommand("uname -a; whoami");
				string sudoRes = ssh.ExecuteSudoCommand("id");
				return $"SSH connection successful on profile '{activeProfile.Name}' ({username}@{host}:{port}).\nUser info: {echoRes.Trim()}\nSudo info: {sudoRes.Trim()}";
			}

			string output = useSudo ? ssh.ExecuteSudoCommand(command) : ssh.ExecuteCommand(command);
			// The header echoes the user, host, a sudo marker and the command, but never the
			// password.
			return $"--- SSH Output on '{activeProfile.Name}' ({username}@{host}:{(useSudo ? "sudo " : "")}{command}) ---\n{output}";
		}
		catch (Exception ex)
		{
			// Turns any exception from connecting or running into a returned string, so the caller
			// gets text either way.
			return $"Error executing SSH command on '{activeProfile.Name}' ({host}): {ex.Message}";
		}
	}

	/// <summary>
	/// Returns the trimmed answer, or an empty string when no handler is set, the user cancelled,
	/// or the answer is blank.
	/// </summary>
	private async Task<string> PromptArgAsync(string key, string promptHeader, CancellationToken cancellationToken)
	{
		if (_userCallbackHandler != null)
		{
			UserQuestionRequest request = new UserQuestionRequest
			{
				Header = promptHeader,
				Question = $"Please enter the {promptHeader} for SSH connection:",
				PromptText = promptHeader
			};

			UserQuestionResult result = await _userCallbackHandler.AskUserAsync(request, cancellationToken);
			if (!result.WasCancelled && !string.IsNullOrWhiteSpace(result.Response))
				return result.Response!.Trim();
		}
		return string.Empty;
	}

	/// <summary>
	/// Returns null for a missing, null or whitespace-only value, otherwise the trimmed ToString
	/// text, so non-string values such as numbers come back as text.
	/// </summary>
	private static string? GetStringArg(Dictionary<string, object?> arguments, string key)
	{
		if (!arguments.TryGetValue(key, out object? obj) || obj == null || string.IsNullOrWhiteSpace(obj.ToString()))
			return null;
		return obj.ToString()!.Trim();
	}
}
