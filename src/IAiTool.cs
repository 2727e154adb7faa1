using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// A tool an AI assistant can call: a name, a description, a JSON schema of its arguments, and the call itself.
/// </summary>
public interface IAiTool
{
    string Name { get; }

    string Description { get; }

    string Group { get; }

    JsonObject ParametersSchema { get; }

    Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default);
}
