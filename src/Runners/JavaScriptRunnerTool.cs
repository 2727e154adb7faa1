/*
 * Runs JavaScript by handing node and its -e option, which evaluates code given on the command
 * line, to the shared ScriptProcess helper, which also builds the argument schema.
 */
using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools.Runners;

public sealed class JavaScriptRunnerTool : IAiTool
{
    public string Name => "javascript_runner";
    public string Description => "Runs JavaScript code with Node.js and returns its exit code, standard output and standard error.";
    public string Group => "Runners";

    public JsonObject ParametersSchema => ScriptProcess.Schema("JavaScript");

    public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        => ScriptProcess.RunAsync("node", "-e", arguments, cancellationToken);
}
