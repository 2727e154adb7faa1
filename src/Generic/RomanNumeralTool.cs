/*
 * Converts between integers and Roman numeral text by delegating to RomanNumeralConverter, with
 * the direction chosen by 'action'. The value is validated before the action, so a missing value
 * is reported even when the action is also invalid. Results and failures, including exceptions
 * from the converter, are returned as readable sentences rather than JSON.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Galvaza.Shared.Roman;

namespace Galvaza.Shared.AI.Tools.Generic
{
    public sealed class RomanNumeralTool : IAiTool
    {
            public string Name => "roman_numeral";
            public string Description => "Converts integers to Roman numerals (e.g. 2026 -> MMXXVI) or Roman numerals to integers (e.g. IV -> 4).";
            public string Group => "Generic";
            public JsonObject ParametersSchema => new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["action"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "'to_roman' (number to Roman numeral string) or 'to_integer' (Roman numeral string to number)."
                    },
                    ["value"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Number or Roman numeral string to convert."
                    }
                },
                ["required"] = new JsonArray("action", "value")
            };

            public Task<string> ExecuteAsync(Dictionary<string, object> arguments, System.Threading.CancellationToken cancellationToken = default)
            {
                // A missing or blank action defaults to to_roman. Trimming and lower-casing let
                // 'TO_INTEGER' match.
                string action = (arguments.TryGetValue("action", out var actObj) && actObj is string a && !string.IsNullOrWhiteSpace(a))
                    ? a.Trim().ToLowerInvariant()
                    : "to_roman";
                // The value is read through ToString, so a numeric argument such as 42 arrives as
                // the text "42".
                string val = (arguments.TryGetValue("value", out var valObj) && valObj != null) ? (valObj.ToString() ?? "") : "";

                if (string.IsNullOrWhiteSpace(val))
                    return Task.FromResult("Error: 'value' argument is required.");

                try
                {
                    if (action == "to_roman")
                    {
                        // int.TryParse's default style allows surrounding whitespace and a leading
                        // sign. So ' 42 ' parses to 42 and the reply echoes 42 rather than the
                        // original text, while '4.5' fails and gets the not-a-valid-integer
                        // message.
                        if (int.TryParse(val, out var num))
                        {
                            string roman = RomanNumeralConverter.ToRoman(num);
                            return Task.FromResult($"{num} in Roman numerals: {roman}");
                        }
                        return Task.FromResult($"Error: '{val}' is not a valid integer.");
                    }
                    else if (action == "to_integer")
                    {
                        // The text is passed untrimmed, so any surrounding whitespace reaches the
                        // converter and is echoed in the reply.
                        var num = RomanNumeralConverter.FromRoman(val);
                        return Task.FromResult($"Roman numeral '{val}' in integer form: {num}");
                    }
                    return Task.FromResult($"Unrecognized action '{action}'. Available: 'to_roman', 'to_integer'.");
                }
                catch (Exception ex)
                {
                    // Any exception the converter throws for input it rejects is reported as its
                    // message after this prefix, in both directions.
                    return Task.FromResult($"Error converting Roman numeral: {ex.Message}");
                }
            }
    }
}
