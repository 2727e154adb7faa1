namespace Galvaza.Shared.AI.Tools.Settings;

/// <summary>
/// Universal connection profile stored for AI tools.
/// Holds host, credentials, remote access tokens (e.g. TransIP JWT tokens), or database connection strings by name.
/// </summary>
public sealed record ToolConnectionProfile
{
	/// <summary>
	/// Tools use this name to find a saved profile; the connectionName argument looks it up through
	/// settings.TryGetConnection.
	/// </summary>
	public string Name { get; init; } = string.Empty;
	/// <summary>
	/// Tools compare this case-insensitively, so a profile saved as "ssh" is still listed by the
	/// SSH tool.
	/// </summary>
	public string Type { get; init; } = string.Empty; // e.g. "SSH", "TransIP"

	// SSH Properties
	public string Host { get; init; } = string.Empty;
	/// <summary>
	/// Left at 0 when unset; SshTool uses a saved port only when it is above 0.
	/// </summary>
	public int Port { get; init; }
	public string Username { get; init; } = string.Empty;
	public string Password { get; init; } = string.Empty;

	// Database Properties
	public string ConnectionString { get; init; } = string.Empty;
	public string Provider { get; init; } = string.Empty;
	public string DatabaseName { get; init; } = string.Empty;

	// API Token Properties
	public string Token { get; init; } = string.Empty;
	public string Url { get; init; } = string.Empty;

	// Dynamic Extras
	public Dictionary<string, string> AdditionalParameters { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
