/*
 * Exposes random selection from a caller-supplied list as an AI tool. ExecuteAsync turns the
 * loosely typed arguments into an item list, a count, a replacement flag and an action, then takes
 * one of three paths: 'shuffle' returns Bag's DrawAll, draws with replacement pick indexes from
 * Random.Shared, and other draws call Bag's Draw(count). Every outcome, failures included, comes
 * back as a completed string task holding compact JSON or an error message.
 */
using System.Text.Json.Nodes;
using Galvaza.Shared.Bag;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Bag;

public sealed class BagTool : IAiTool
{
    public string Name => "random_bag_draw";

    public string Description => "Draws random items from a bag (without replacement by default, or with replacement). Useful for random selections, weighted draws, or fair random pickers.";

    public string Group => "Bag";

    public JsonObject ParametersSchema => new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["items"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "List of items to place in the bag."
            },
            ["count"] = new JsonObject
            {
                ["type"] = "integer",
                ["description"] = "Number of items to draw (default 1)."
            },
            ["withReplacement"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "If true, items are replaced back into the bag after drawing."
            },
            ["action"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Action: 'draw' (draws item(s)) or 'shuffle' (returns items in randomized order)."
            }
        },
        ["required"] = new JsonArray { "items" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        // Accepts either a JsonArray or any sequence of objects, such as a List<string>. Null
        // entries are skipped and each other entry is kept as its ToString text, so any other type
        // for 'items' leaves the list empty.
        var items = new List<string>();
        if (arguments.TryGetValue("items", out var itemsObj))
        {
            if (itemsObj is JsonArray jArray)
            {
                foreach (var node in jArray)
                {
                    if (node != null)
                        items.Add(node.ToString());
                }
            }
            else if (itemsObj is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item != null)
                        items.Add(item.ToString()!);
                }
            }
        }

        if (items.Count == 0)
        {
            return Task.FromResult("Error: 'items' array is required and cannot be empty.");
        }

        int count = 1;
        // Read through ToString so that a number or a numeric string both parse. Zero, negative or
        // unparsable values keep the default, so 'count': -2 draws one item.
        if (arguments.TryGetValue("count", out var countObj) && countObj != null && int.TryParse(countObj.ToString(), out int parsedCount) && parsedCount > 0)
        {
            count = parsedCount;
        }

        // True only when the value's text parses as boolean true in any letter case. A missing,
        // null or unparsable value means drawing without replacement.
        bool withReplacement = arguments.TryGetValue("withReplacement", out var wrObj) && wrObj != null && bool.TryParse(wrObj.ToString(), out bool wrBool) && wrBool;

        // Only a string value counts, and it is trimmed and lowercased, so ' Shuffle ' selects
        // shuffle. Any other action falls through to drawing.
        string action = arguments.TryGetValue("action", out var actionObj) && actionObj is string actionStr && !string.IsNullOrWhiteSpace(actionStr)
            ? actionStr.Trim().ToLowerInvariant()
            : "draw";

        try
        {
            if (action == "shuffle")
            {
                // Ignores count and withReplacement and returns whatever DrawAll yields for the
                // full list.
                var bag = new Galvaza.Shared.Bag.Bag<string>(items);
                return Task.FromResult(bag.DrawAll().SaveAsJson(JSonHelper.Compact));
            }

            // Draw action
            if (withReplacement)
            {
                var result = new List<string>();
                var rnd = Random.Shared;
                // Each pick is independent, so duplicates occur and count may exceed the item
                // count: items [a, b] with count 3 can give [b, b, a].
                for (int i = 0; i < count; i++)
                {
                    result.Add(items[rnd.Next(items.Count)]);
                }
                return Task.FromResult(result.SaveAsJson(JSonHelper.Compact));
            }
            else
            {
                var bag = new Galvaza.Shared.Bag.Bag<string>(items);
                var drawn = bag.Draw(count);
                return Task.FromResult(drawn.SaveAsJson(JSonHelper.Compact));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from Bag or serialization become an error string rather than a faulted
            // task.
            return Task.FromResult($"Error drawing from bag: {ex.Message}");
        }
    }
}
