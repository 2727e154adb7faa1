/*
 * Parses the 'json' argument into a JsonNode and, depending on 'action', either confirms that it
 * parsed, writes it out compactly, or writes it out indented. An empty input, input that parses to
 * null, and parse failures all come back as error strings rather than exceptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Json;

public sealed class JsonHelperTool : IAiTool
{
    public string Name => "json_helper";
    public string Description => "Validates, formats, minifies, or parses JSON data.";
    public string Group => "Json";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'format' (pretty-print JSON), 'minify' (compact JSON), 'validate' (check if valid JSON)." },
            ["json"] = new JsonObject { ["type"] = "string", ["description"] = "The JSON string to process." }
        },
        ["required"] = new JsonArray { "action", "json" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        // A missing or blank action defaults to "format". Any other unrecognized action also
        // reaches the indented branch at the end.
        var action = (arguments.TryGetValue("action", out var actObj) && actObj is string s && !string.IsNullOrWhiteSpace(s))
                     ? s.Trim().ToLowerInvariant()
                     : "format";

        var json = (arguments.TryGetValue("json", out var jObj) && jObj != null) ? jObj.ToString() ?? "" : "";

        if (string.IsNullOrWhiteSpace(json))
            return Task.FromResult("Error: 'json' argument is required.");

        try
        {
            // Parsing throws on malformed text, which the catch below reports. The literal null
            // parses to a null node, which is why that case is checked separately.
            var node = JsonNode.Parse(json);
            if (node == null)
                return Task.FromResult("Error: JSON evaluated to null.");

            if (action == "validate")
            {
                return Task.FromResult("Valid JSON.");
            }
            else if (action == "minify" || action == "compact")
            {
                // "compact" is accepted as another name for "minify".
                return Task.FromResult(node.ToJsonString(JSonHelper.Compact));
            }
            else
            {
                // The options are built on each call, and WriteIndented gives multi-line output.
                return Task.FromResult(node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error parsing JSON: {ex.Message}");
        }
    }
}
