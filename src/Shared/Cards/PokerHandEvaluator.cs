namespace Galvaza.Shared.Cards;

/// <summary>
/// Declaration order is the ranking, since Compare uses the enum's CompareTo. Reordering these
/// members changes which hand wins.
/// </summary>
public enum PokerHandRank
{
    HighCard, OnePair, TwoPair, ThreeOfAKind, Straight, Flush, FullHouse, FourOfAKind, StraightFlush, RoyalFlush
}

/// <summary>The best five-card poker hand found among the cards evaluated.</summary>
/// <param name="tieBreakers">Card values that decide between hands of the same rank, most important first.</param>
public sealed class PokerHandResult(PokerHandRank rank, IReadOnlyList<Card> bestHand, IReadOnlyList<int> tieBreakers)
{
    public PokerHandRank Rank { get; } = rank;

    /// <summary>
    /// Compared element by element, most important first. A straight carries only its high card
    /// here.
    /// </summary>
    internal IReadOnlyList<int> TieBreakers { get; } = tieBreakers;

    /// <summary>
    /// Cards are listed in the order they were evaluated. That is their order in the input, not
    /// sorted by value.
    /// </summary>
    public override string ToString() => $"{Rank}: {string.Join(", ", bestHand)}";
}

public static class PokerHandEvaluator
{
    /// <summary>Finds the best five-card hand among 5 or more cards.</summary>
    public static PokerHandResult Evaluate(IEnumerable<Card> cards)
    {
        // Materialized once so the combination loop can index by position and read Count.
        var list = cards.ToList();
        if (list.Count < 5)
            throw new ArgumentException("At least 5 cards are required for poker evaluation.", nameof(cards));

        // Starts at the first five positions. Each later set of positions is the next one in
        // lexicographic order.
        PokerHandResult? best = null;
        var idx = new[] { 0, 1, 2, 3, 4 };
        while (true)
        {
            var result = EvaluateFive(idx.Select(i => list[i]).ToList());
            // Only a strictly better hand replaces the current best, so among equal hands the
            // first one found is kept.
            if (best == null || Compare(result, best) > 0) best = result;

            // Next combination of five indices in lexicographic order.
            int k = 4;
            while (k >= 0 && idx[k] == list.Count - 5 + k) k--;
            // No position can advance once the last combination is reached. For 7 cards that is
            // {2,3,4,5,6}, after all 21 five-card combinations.
            if (k < 0) return best;
            idx[k]++;
            // Later positions restart just after the advanced one. With 7 cards, {0,1,2,3,6}
            // becomes {0,1,2,4,5}.
            for (int j = k + 1; j < 5; j++) idx[j] = idx[j - 1] + 1;
        }
    }

    private static int Compare(PokerHandResult a, PokerHandResult b)
    {
        if (a.Rank != b.Rank) return a.Rank.CompareTo(b.Rank);
        // A shared prefix of equal values counts as a tie, even if one list is longer.
        for (int i = 0; i < Math.Min(a.TieBreakers.Count, b.TieBreakers.Count); i++)
            if (a.TieBreakers[i] != b.TieBreakers[i]) return a.TieBreakers[i].CompareTo(b.TieBreakers[i]);
        return 0;
    }

    private static PokerHandResult EvaluateFive(List<Card> five)
    {
        // Ranks grouped by how often they occur, then by value: a full house of kings over twos gives [13, 2].
        var groups = five.GroupBy(c => (int)c.Rank)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
            .Select(g => (Value: g.Key, Count: g.Count())).ToList();
        bool flush = five.All(c => c.Suit == five[0].Suit);

        int straightHigh = 0;
        // A straight needs five distinct ranks.
        if (groups.Count == 5)
        {
            // Five distinct values sorted high to low form a run when the top is four above the
            // bottom, as 9 down to 5. The ace-low run A-5-4-3-2 scores as five-high, so it loses
            // to a six-high straight.
            if (groups[0].Value - groups[4].Value == 4) straightHigh = groups[0].Value;
            else if (groups[0].Value == (int)Rank.Ace && groups[1].Value == (int)Rank.Five) straightHigh = (int)Rank.Five;
        }

        // Checks go from the highest rank down, so a hand that fits several takes the best. A
        // royal flush is a straight flush topped by an ace, not by a wheel.
        PokerHandRank rank =
            straightHigh > 0 && flush ? (straightHigh == (int)Rank.Ace ? PokerHandRank.RoyalFlush : PokerHandRank.StraightFlush)
            : groups[0].Count == 4 ? PokerHandRank.FourOfAKind
            : groups[0].Count == 3 && groups[1].Count == 2 ? PokerHandRank.FullHouse
            : flush ? PokerHandRank.Flush
            : straightHigh > 0 ? PokerHandRank.Straight
            : groups[0].Count == 3 ? PokerHandRank.ThreeOfAKind
            : groups[0].Count == 2 && groups[1].Count == 2 ? PokerHandRank.TwoPair
            : groups[0].Count == 2 ? PokerHandRank.OnePair
            : PokerHandRank.HighCard;

        // A straight breaks ties on its high card alone. Other hands break ties on group values,
        // so two pair 9-9-5-5-A gives [9, 5, Ace].
        return new PokerHandResult(rank, five, straightHigh > 0 ? new[] { straightHigh } : groups.Select(g => g.Value).ToArray());
    }
}
