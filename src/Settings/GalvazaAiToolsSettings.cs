using System.Text.Json;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Settings;

/// <summary>
/// Connection profiles saved by the tools, kept by name in a JSON file.
/// </summary>
public sealed class GalvazaAiToolsSettings
{
	private static string DefaultPath => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.Create), "Galvaza", "ai-tools-settings.json");

	private string _path = string.Empty;

	public Dictionary<string, ToolConnectionProfile> Connections { get; set; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Reads the settings file; a missing file means no connections.</summary>
	public static GalvazaAiToolsSettings Load(string? path = null)
	{
		path ??= DefaultPath;
		GalvazaAiToolsSettings settings = File.Exists(path) ? JsonSerializer.Deserialize<GalvazaAiToolsSettings>(File.ReadAllText(path)) ?? new() : new();
		settings.Connections = new Dictionary<string, ToolConnectionProfile>(settings.Connections, StringComparer.OrdinalIgnoreCase);
		settings._path = path;
		return settings;
	}

	public bool TryGetConnection(string name, out ToolConnectionProfile? profile) => Connections.TryGetValue(name, out profile);

	/// <summary>
	/// Stores the profile under its name (a blank name is made from the type and the user/host, so the same target keeps one entry) and writes the file.
	/// </summary>
	public ToolConnectionProfile SaveConnection(string? name, string type, ToolConnectionProfile profile)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			string host = string.IsNullOrWhiteSpace(profile.Host) ? profile.Url : profile.Host;
			name = string.IsNullOrWhiteSpace(profile.Username) ? $"{type}:{host}" : $"{type}:{profile.Username}@{host}";
		}

		ToolConnectionProfile stored = profile with { Name = name.Trim(), Type = type };
		Connections[stored.Name] = stored;
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
		File.WriteAllText(_path, this.SaveAsJson(JSonHelper.Settings));
		return stored;
	}
}
