/*
 * Applies one text operation, chosen by the 'action' argument, to the 'text' argument and returns
 * the result as a string. The operations are Base64 encoding or decoding, URL escaping or
 * unescaping, removal of tags, and counts of characters, words and lines. Exceptions raised by an
 * operation, such as malformed Base64, are caught and returned as an error string.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Galvaza.Shared.AI.Tools.Generic;

public sealed class GenericUtilityTool : IAiTool
{
    public string Name => "generic_utility";
    public string Description => "Performs string utility operations: base64 encoding/decoding, URL encoding/decoding, HTML stripping, or text stats.";
    public string Group => "Generic";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'base64_encode', 'base64_decode', 'url_encode', 'url_decode', 'strip_html', 'stats'." },
            ["text"] = new JsonObject { ["type"] = "string", ["description"] = "The input text to process." }
        },
        ["required"] = new JsonArray { "action", "text" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        // A missing, non-string or blank action falls back to "stats". Trimming and lowercasing
        // let " Base64_Encode " match its case.
        var action = (arguments.TryGetValue("action", out var actObj) && actObj is string s && !string.IsNullOrWhiteSpace(s))
                     ? s.Trim().ToLowerInvariant()
                     : "stats";

        // Any non-null value is turned into text with ToString, so a number 42 becomes "42". A
        // missing or null value becomes the empty string.
        var text = (arguments.TryGetValue("text", out var tObj) && tObj != null) ? tObj.ToString() ?? "" : "";

        try
        {
            switch (action)
            {
                case "base64_encode":
                    return Task.FromResult(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));

                case "base64_decode":
                    // FromBase64String throws a FormatException on input that is not valid Base64,
                    // and the catch below turns it into a message.
                    return Task.FromResult(Encoding.UTF8.GetString(Convert.FromBase64String(text)));

                case "url_encode":
                    return Task.FromResult(Uri.EscapeDataString(text));

                case "url_decode":
                    return Task.FromResult(Uri.UnescapeDataString(text));

                case "strip_html":
                    // The lazy pattern stops at the first '>', so "<b>hi</b>" becomes "hi".
                    // Without Singleline, '.' does not match a newline, so a tag split across
                    // lines is left in place.
                    return Task.FromResult(Regex.Replace(text, @"<.*?>", string.Empty));

                case "stats":
                // Unrecognized actions fall through to the stats branch.
                default:
                {
                    var charCount = text.Length;
                    // A null separator array splits on any whitespace, and RemoveEmptyEntries
                    // drops empty pieces from runs of it, so "a  b\tc" counts 3 words.
                    var wordCount = string.IsNullOrWhiteSpace(text) ? 0 : text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
                    // This counts '\n' characters plus one, so "a\nb\n" gives 3 because the
                    // trailing newline leaves an empty last piece. Whitespace-only text gives 0.
                    var lineCount = string.IsNullOrWhiteSpace(text) ? 0 : text.Split('\n').Length;

                    return Task.FromResult($"Text Stats: Characters={charCount}, Words={wordCount}, Lines={lineCount}");
                }
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error executing generic_utility: {ex.Message}");
        }
    }
}
