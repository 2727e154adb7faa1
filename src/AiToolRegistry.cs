namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// Holds the tools offered to an AI assistant, one per name.
/// </summary>
public sealed class AiToolRegistry
{
    private readonly Dictionary<string, IAiTool> _tools = new();

    public IReadOnlyCollection<IAiTool> Tools => _tools.Values;

    /// <summary>Adds a tool; a tool of the same name replaces the earlier one.</summary>
    public void RegisterTool(IAiTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        _tools[tool.Name] = tool;
    }

    public IAiTool? GetTool(string name) => _tools.TryGetValue(name, out var tool) ? tool : null;
}
