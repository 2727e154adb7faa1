/*
 * Rolls dice from a notation string and returns every die, the summed flat modifier and the total
 * as compact JSON. Notation first checks the whole expression. Term then walks it term by term:
 * plain numbers add to the modifier, and dice terms are rolled, with their signed sums added to
 * the total. A malformed expression or a dice term out of range ends the call with an error string
 * instead of an exception.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Character;

/// <summary>
/// Rolls dice written in dice notation, such as "2d6+3" or "1d8+1d6-1".
/// </summary>
public sealed class DiceRollerTool : IAiTool
{
    private const string TermPattern = @"(?:(\d*)d(\d+)|(\d+))";
    /// <summary>
    /// Anchored at both ends, so stray text anywhere makes the whole expression fail; IgnoreCase
    /// also accepts "2D6".
    /// </summary>
    private static readonly Regex Notation = new($@"^\s*[+-]?\s*{TermPattern}(?:\s*[+-]\s*{TermPattern})*\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// In matches of this pattern, group 1 is the sign, group 2 the die count (may be empty), group
    /// 3 the sides and group 4 a plain number.
    /// </summary>
    private static readonly Regex Term = new($@"([+-]?)\s*{TermPattern}", RegexOptions.IgnoreCase);

    public string Name => "dice_roller";
    public string Description => "Rolls dice in dice notation (e.g. '1d20', '2d6+3', '1d8+1d6-1') and returns each die rolled, the modifier and the total.";
    public string Group => "Character";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["expression"] = new JsonObject { ["type"] = "string", ["description"] = "Dice notation: NdM terms and whole-number modifiers joined by + or - (default '1d20')." }
        }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        var expression = (arguments.TryGetValue("expression", out var exprObj) && exprObj is string s && !string.IsNullOrWhiteSpace(s))
                         ? s.Trim()
                         : "1d20";

        if (!Notation.IsMatch(expression))
            return Task.FromResult($"Error: '{expression}' is not dice notation (e.g. '2d6+3').");

        var dice = new List<object>();
        int modifier = 0;
        int total = 0;
        foreach (Match m in Term.Matches(expression))
        {
            int sign = m.Groups[1].Value == "-" ? -1 : 1;
            if (m.Groups[4].Success)
            {
                modifier += sign * int.Parse(m.Groups[4].Value);
                continue;
            }

            // An empty count, as in "d6", means one die; "0d6" or "1d0" fails the check below.
            int count = m.Groups[2].Value.Length == 0 ? 1 : int.Parse(m.Groups[2].Value);
            int sides = int.Parse(m.Groups[3].Value);
            if (count < 1 || count > 1000 || sides < 1)
                return Task.FromResult($"Error: '{m.Value.Trim()}' needs 1 to 1000 dice of at least one side.");

            // Next excludes its upper bound, so sides + 1 yields values from 1 to sides.
            var rolls = Enumerable.Range(0, count).Select(_ => Random.Shared.Next(1, sides + 1)).ToList();
            int subtotal = sign * rolls.Sum();
            total += subtotal;
            dice.Add(new { term = $"{(sign < 0 ? "-" : "")}{count}d{sides}", rolls, subtotal });
        }

        // Example: "2d6+3" rolling 4 and 5 gives subtotal 9, modifier 3 and total 12.
        return Task.FromResult(new { expression, dice, modifier, total = total + modifier }.SaveAsJson(JSonHelper.Compact));
    }
}
