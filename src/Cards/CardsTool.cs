/*
 * Runs a card-game AI tool over named decks held in a process-wide dictionary. ExecuteAsync
 * normalizes the action, deck id and count, then, under a lock on that dictionary, dispatches to
 * deck creation, shuffling, drawing or hand evaluation. Drawing and poker evaluation remove cards
 * from a stored deck, so calls on the same id see each other's removals, and draw and shuffle
 * create a missing deck on first use. GetCardList and TryParseCard turn the 'cards' argument into
 * Card values, dropping entries that don't parse. Results are compact JSON or plain messages, and
 * exceptions become an error string.
 */
using System.Text.Json.Nodes;
using Galvaza.Shared.Cards;
using Galvaza.Shared.Cards.Blackjack;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Cards;

public sealed class CardsTool : IAiTool
{
    /// <summary>
    /// Decks live for the whole process and are shared by every caller. The keys ignore case, so
    /// 'Main' and 'main' name the same deck. Each call holds a lock on it, so concurrent calls take
    /// turns on the dictionary and its decks.
    /// </summary>
    private static readonly Dictionary<string, CardPile> ActiveDecks = new(StringComparer.OrdinalIgnoreCase);

    public string Name => "cards_game_manager";

    public string Description =>
        "Creates and manages card decks and hands, deals or draws cards, and evaluates card game hands (Poker, Blackjack).";

    public string Group => "Cards";

    public JsonObject ParametersSchema => new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Action: 'create_deck', 'draw', 'shuffle', 'evaluate_poker', 'evaluate_blackjack'."
            },
            ["deckId"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Deck ID / session key (default 'default')."
            },
            ["count"] = new JsonObject
            {
                ["type"] = "integer",
                ["description"] = "Number of cards to draw (default 5)."
            },
            ["cards"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Array of card strings (e.g. ['Ace of Hearts', 'King of Diamonds'])."
            }
        },
        ["required"] = new JsonArray { "action" }
    };

    public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        // A missing or blank action defaults to create_deck, so a call with no arguments replaces
        // the 'default' deck with a fresh shuffled one.
        string action = arguments.TryGetValue("action", out var act) && act is string a && !string.IsNullOrWhiteSpace(a)
            ? a.Trim().ToLowerInvariant()
            : "create_deck";

        // Trimmed but not lowercased; the dictionary's comparer makes the lookup ignore case.
        string deckId = arguments.TryGetValue("deckId", out var did) && did is string d && !string.IsNullOrWhiteSpace(d)
            ? d.Trim()
            : "default";

        int count = 5;
        // Zero, negative or unparsable values keep 5. Only the draw action reads this count; poker
        // evaluation always takes exactly five.
        if (arguments.TryGetValue("count", out var c) && c != null && int.TryParse(c.ToString(), out int cInt) && cInt > 0)
            count = cInt;

        try
        {
            // The lock covers the whole switch, evaluation included, and is released on every
            // return and on an exception.
            lock (ActiveDecks)
            switch (action)
            {
                case "create_deck":
                {
                    var deck = CardPile.CreateStandard52CardDeck(deckId);
                    deck.Shuffle();
                    // Overwrites any deck already stored under this id, discarding whatever cards
                    // it had left.
                    ActiveDecks[deckId] = deck;
                    return Task.FromResult($"Created and shuffled standard 52-card deck '{deckId}'. Total cards: {deck.Count}.");
                }

                case "shuffle":
                {
                    if (!ActiveDecks.TryGetValue(deckId, out var deck))
                    {
                        // A missing deck is created here without its own shuffle, because the
                        // shuffle just below covers it.
                        deck = CardPile.CreateStandard52CardDeck(deckId);
                        ActiveDecks[deckId] = deck;
                    }
                    deck.Shuffle();
                    return Task.FromResult($"Shuffled deck '{deckId}'. Remaining cards: {deck.Count}.");
                }

                case "draw":
                {
                    // Drawing from an unknown id first creates and shuffles a full deck, just as
                    // create_deck would.
                    if (!ActiveDecks.TryGetValue(deckId, out var deck))
                    {
                        deck = CardPile.CreateStandard52CardDeck(deckId);
                        deck.Shuffle();
                        ActiveDecks[deckId] = deck;
                    }

                    var drawn = new List<Card>();
                    // A failed draw is skipped rather than ending the loop, so with 3 cards left
                    // and count 5 the result reports drawnCount 3.
                    for (int i = 0; i < count; i++)
                    {
                        if (deck.TryDraw(out Card card))
                        {
                            drawn.Add(card);
                        }
                    }

                    var cardStrings = drawn.Select(c => c.ToString()).ToList();
                    return Task.FromResult(new { deckId, drawnCount = cardStrings.Count, remainingCards = deck.Count, cards = cardStrings }.SaveAsJson(JSonHelper.Compact));
                }

                case "evaluate_poker":
                {
                    // 1. Try reading cards from arguments first
                    var cards = GetCardList(arguments);

                    // 2. If empty, try drawing from active deck
                    if (cards.Count == 0 && ActiveDecks.TryGetValue(deckId, out var deck) && deck.Count >= 5)
                    {
                        // This takes exactly 5 cards from the stored deck, and they stay removed.
                        // With fewer than 5 left, none are drawn and the check below fails.
                        for (int i = 0; i < 5; i++)
                        {
                            if (deck.TryDraw(out Card card)) cards.Add(card);
                        }
                    }

                    // Supplied cards are never topped up from the deck, so 3 parsed cards give
                    // this error even if the deck still has cards. When more than 5 cards are
                    // supplied, all of them go to the evaluator.
                    if (cards.Count < 5)
                    {
                        return Task.FromResult("Error: At least 5 cards are required for poker evaluation.");
                    }

                    var eval = PokerHandEvaluator.Evaluate(cards);

                    return Task.FromResult(new { rank = eval.Rank.ToString(), description = eval.ToString(), evaluatedHand = cards.Select(c => c.ToString()).ToList() }.SaveAsJson(JSonHelper.Compact));
                }

                case "evaluate_blackjack":
                {
                    // Unlike poker, there is no fallback to the deck, and any nonzero number of
                    // parsed cards is evaluated.
                    var cards = GetCardList(arguments);
                    if (cards.Count == 0)
                    {
                        return Task.FromResult($"Error: 'cards' array is required for blackjack evaluation.");
                    }

                    var eval = BlackjackHandEvaluator.Evaluate(cards);
                    return Task.FromResult(new { total = eval.Total, isSoft = eval.IsSoft, isBust = eval.IsBust, isBlackjack = eval.IsBlackjack, evaluatedHand = cards.Select(c => c.ToString()).ToList() }.SaveAsJson(JSonHelper.Compact));
                }

                default:
                    return Task.FromResult($"Unrecognized action '{action}'. Available: create_deck, shuffle, draw, evaluate_poker, evaluate_blackjack.");
            }
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error in cards tool: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads 'cards' the same way BagTool reads 'items', then keeps only the strings TryParseCard
    /// accepts. An unrecognized entry silently shrinks the hand: five strings with one bad entry
    /// leave four cards, which fails the poker check.
    /// </summary>
    private static List<Card> GetCardList(Dictionary<string, object?> arguments)
    {
        var strings = new List<string>();
        if (arguments.TryGetValue("cards", out var cardsObj))
        {
            if (cardsObj is JsonArray jArray)
            {
                foreach (var node in jArray)
                {
                    if (node != null) strings.Add(node.ToString());
                }
            }
            else if (cardsObj is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item != null) strings.Add(item.ToString()!);
                }
            }
        }

        var list = new List<Card>();
        foreach (var s in strings)
        {
            if (TryParseCard(s, out var card))
            {
                list.Add(card);
            }
        }
        return list;
    }

    /// <summary>
    /// Matches substrings of the Rank and Suit enum member names, ignoring case and position, so
    /// extra words around them don't matter. Ranks are tried in declaration order, and the first
    /// rank whose name appears, paired with the first suit whose name appears, wins. Text that
    /// names two ranks therefore yields the one declared earlier. On failure the card stays at its
    /// default value.
    /// </summary>
    private static bool TryParseCard(string input, out Card card)
    {
        card = default;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string val = input.Trim();
        foreach (Rank rank in Enum.GetValues<Rank>())
        {
            foreach (Suit suit in Enum.GetValues<Suit>())
            {
                if (val.Contains(rank.ToString(), StringComparison.OrdinalIgnoreCase) &&
                    val.Contains(suit.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    card = new Card(rank, suit);
                    return true;
                }
            }
        }
        return false;
    }
}
