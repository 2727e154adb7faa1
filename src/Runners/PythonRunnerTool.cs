/*
 * Runs Python through the shared ScriptProcess helper with the -c option, which runs code given as
 * a string; the interpreter is "python" on Windows and "python3" elsewhere, and ScriptProcess also
 * builds the schema.
 */
using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools.Runners;

public sealed class PythonRunnerTool : IAiTool
{
    public string Name => "python_runner";
    public string Description => "Runs Python code with the local Python interpreter and returns its exit code, standard output and standard error.";
    public string Group => "Runners";

    public JsonObject ParametersSchema => ScriptProcess.Schema("Python");

    public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        => ScriptProcess.RunAsync(OperatingSystem.IsWindows() ? "python" : "python3", "-c", arguments, cancellationToken);
}
