/*
 * Evaluates C# script code with Roslyn scripting and returns the last expression's value and the
 * captured console output as JSON. Calls are serialized by a static lock that guards the swap of
 * Console.Out. Compile errors come back as their diagnostics, and other failures as a message.
 */
using System.Text.Json.Nodes;
using Galvaza.Shared.Json;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Galvaza.Shared.AI.Tools.Runners;

public sealed class CSharpRunnerTool : IAiTool
{
    // Console output is captured by swapping the process-wide Console.Out, so one script runs at a time.
    private static readonly SemaphoreSlim ConsoleLock = new(1, 1);

    /// <summary>
    /// Referencing the Enumerable assembly and importing these namespaces lets scripts use LINQ,
    /// collections and tasks without their own using lines.
    /// </summary>
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .AddReferences(typeof(Enumerable).Assembly)
        .WithImports("System", "System.IO", "System.Linq", "System.Text", "System.Collections.Generic", "System.Threading.Tasks");

    public string Name => "csharp_runner";
    public string Description => "Evaluates C# script code and returns what it wrote to the console and the value of its last expression.";
    public string Group => "Runners";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["code"] = new JsonObject { ["type"] = "string", ["description"] = "The C# script code to evaluate; a final expression without ';' is returned." }
        },
        ["required"] = new JsonArray { "code" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        if (!arguments.TryGetValue("code", out var codeObj) || codeObj is not string code || string.IsNullOrWhiteSpace(code))
            return "Error: Missing required argument 'code'.";

        // The lock is taken before the try, so a cancelled wait throws out of this method without
        // releasing a lock it never held.
        await ConsoleLock.WaitAsync(cancellationToken);
        var originalOut = Console.Out;
        var output = new StringWriter();
        try
        {
            Console.SetOut(output);
            object? value = await CSharpScript.EvaluateAsync(code, Options, cancellationToken: cancellationToken);
            // The value is returned as its ToString text; a script without a final expression
            // gives null.
            return new { returnValue = value?.ToString(), output = output.ToString() }.SaveAsJson(JSonHelper.Compact);
        }
        catch (CompilationErrorException ex)
        {
            return $"Error: C# compilation failed:\n{string.Join("\n", ex.Diagnostics)}";
        }
        catch (Exception ex)
        {
            return $"Error running C# script: {ex.Message}";
        }
        finally
        {
            // Console.Out is restored before the lock is released, so the next caller never starts
            // with this call's writer in place.
            Console.SetOut(originalOut);
            ConsoleLock.Release();
        }
    }
}
