// Example: registers the library's default tools and runs the one named on the command line with a JSON
// object of arguments; with no arguments it lists the tools. Questions a tool asks are answered on the console.
//   dotnet run --project examples/ToolRunner -- roman_numeral '{"action":"to_roman","value":"2026"}'

using System.Text.Json;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools;
using Galvaza.Shared.AI.Tools.Notebook;
using Galvaza.Shared.Notebook;
using Galvaza.Shared.TransIP;

var registry = new AiToolRegistry().RegisterDefaultTools(userCallbackHandler: new ConsoleUserHandler());

// Optional settings that point the Notebook and TransIP tools elsewhere, such as at the stand-ins of stubs/.
if (Environment.GetEnvironmentVariable("NOTEBOOK_URL") is { Length: > 0 } notebookUrl)
    registry.RegisterTool(new NotebookTool(new NotebookClient(notebookUrl, null)));
if (Environment.GetEnvironmentVariable("TRANSIP_API_URL") is { Length: > 0 } transIpUrl)
    TransIpApiClient.BaseAddress = transIpUrl;

if (args.Length == 0)
{
    foreach (IAiTool listed in registry.Tools.OrderBy(t => t.Name))
        Console.WriteLine($"{listed.Name,-24} {listed.Description}");
    return 0;
}

IAiTool? tool = registry.GetTool(args[0]);
if (tool == null)
{
    Console.Error.WriteLine($"No tool named '{args[0]}'. Run without arguments to list the tools.");
    return 1;
}

// Strings are passed as string, arrays as JsonArray, other values as their JSON text.
var arguments = new Dictionary<string, object?>();
foreach (var (key, node) in JsonNode.Parse(args.Length > 1 ? args[1] : "{}")!.AsObject())
{
    arguments[key] = node switch
    {
        JsonArray array => (object)array.DeepClone(),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
        _ => node?.ToJsonString()
    };
}

Console.WriteLine(await tool.ExecuteAsync(arguments));
return 0;

/// <summary>Asks on the console: the question, numbered choices and the prompt; end of input means cancelled.</summary>
sealed class ConsoleUserHandler : IUserCallbackHandler
{
    public Task<UserQuestionResult> AskUserAsync(UserQuestionRequest request, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(request.Header))
            Console.WriteLine($"== {request.Header} ==");
        Console.WriteLine(request.Question);
        for (int i = 0; i < request.Choices.Count; i++)
            Console.WriteLine($"  {i + 1}. {request.Choices[i]}");
        if (request.AllowMultipleSelection)
            Console.WriteLine("  (several numbers may be given, separated by commas)");
        Console.Write($"{request.PromptText ?? "Answer"}> ");

        string? line = Console.ReadLine();
        if (line == null)
            return Task.FromResult(new UserQuestionResult { WasCancelled = true });

        List<string> selected = line.Split(',', ' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, out int n) && n >= 1 && n <= request.Choices.Count ? request.Choices[n - 1] : null)
            .OfType<string>()
            .Take(request.AllowMultipleSelection ? int.MaxValue : 1)
            .ToList();
        return Task.FromResult(new UserQuestionResult { Response = line.Trim(), SelectedChoices = selected });
    }
}
