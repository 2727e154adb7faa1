/*
 * Collects the 'items' argument into a list of strings and then removes duplicates ignoring case,
 * sorts ignoring case, or computes statistics. Statistics use only the items that parse as
 * numbers. If none parse, only the total and distinct counts of the strings are reported. List
 * results and the numeric summary are serialized with JSonHelper.SaveAsJson using
 * JSonHelper.Compact, while errors come back as plain strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.List;

public sealed class ListDataTool : IAiTool
{
    public string Name => "list_data_processor";
    public string Description => "Processes lists of numbers or strings: statistical summary (sum, mean, min, max, median), sorting, filtering, or deduplication.";
    public string Group => "List";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'stats' (numeric summary), 'dedupe' (remove duplicates), 'sort' (sort list)." },
            ["items"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "List of items or string numbers to process." }
        },
        ["required"] = new JsonArray { "action", "items" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        var action = (arguments.TryGetValue("action", out var actObj) && actObj is string s && !string.IsNullOrWhiteSpace(s))
                     ? s.Trim().ToLowerInvariant()
                     : "stats";

        List<string> rawItems = new();
        // Only a JsonArray or an IEnumerable<object> is read. Any other value, including a single
        // string (which enumerates chars, not objects), leaves the list empty and produces the
        // error below.
        if (arguments.TryGetValue("items", out var iObj))
        {
            if (iObj is JsonArray jArr)
            {
                // Null elements are skipped in both branches, so an array holding only nulls is
                // also treated as empty.
                foreach (var node in jArr)
                    if (node != null) rawItems.Add(node.ToString());
            }
            else if (iObj is IEnumerable<object> enumerable)
            {
                foreach (var elem in enumerable)
                    if (elem != null) rawItems.Add(elem.ToString()!);
            }
        }

        if (rawItems.Count == 0)
            return Task.FromResult("Error: 'items' array is empty or missing.");

        try
        {
            if (action == "dedupe" || action == "distinct")
            {
                // Items that are equal ignoring case count as one, so "A" and "a" collapse to a
                // single entry.
                var distinct = rawItems.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return Task.FromResult(JSonHelper.SaveAsJson(distinct, JSonHelper.Compact));
            }

            if (action == "sort")
            {
                // OrderBy is a stable sort, so items that differ only in case keep their input
                // order relative to each other.
                var sorted = rawItems.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                return Task.FromResult(JSonHelper.SaveAsJson(sorted, JSonHelper.Compact));
            }

            // Default: stats
            var numbers = new List<double>();
            foreach (var r in rawItems)
            {
                // NumberStyles.Any with the invariant culture accepts thousands separators, signs,
                // exponents and currency symbols, so "1,000" parses as 1000. Items that do not
                // parse are skipped without error.
                if (double.TryParse(r, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                    numbers.Add(val);
            }

            if (numbers.Count == 0)
                return Task.FromResult($"String List Stats: Count={rawItems.Count}, DistinctCount={rawItems.Distinct().Count()}");

            var sum = numbers.Sum();
            var average = numbers.Average();
            var min = numbers.Min();
            var max = numbers.Max();
            var sortedNums = numbers.OrderBy(n => n).ToList();
            // For an even count, the median is the mean of the two middle values: [3,1,4,2] sorts
            // to [1,2,3,4], giving (2+3)/2 = 2.5. For an odd count, it is the middle value:
            // [5,1,3] gives 3.
            var median = sortedNums.Count % 2 == 0
                         ? (sortedNums[(sortedNums.Count / 2) - 1] + sortedNums[sortedNums.Count / 2]) / 2.0
                         : sortedNums[sortedNums.Count / 2];

            // The count covers only the numeric items, so ["1","x","3"] reports count 2, sum 4 and
            // median 2.
            return Task.FromResult(JSonHelper.SaveAsJson(new
            {
                count = numbers.Count,
                sum,
                average,
                min,
                max,
                median
            }, JSonHelper.Compact));
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error processing list data: {ex.Message}");
        }
    }
}
