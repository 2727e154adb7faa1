namespace Galvaza.Shared.Cards.Blackjack;

public sealed record BlackjackHandResult(int Total, bool IsSoft, bool IsBust, bool IsBlackjack);

public static class BlackjackHandEvaluator
{
    /// <summary>Scores a hand: face cards count 10, aces 11 unless that busts the hand, then 1.</summary>
    public static BlackjackHandResult Evaluate(IReadOnlyCollection<Card> cards)
    {
        int total = 0, acesAsEleven = 0;
        foreach (var card in cards)
        {
            if (card.Rank == Rank.Ace)
            {
                total += 11;
                acesAsEleven++;
            }
            else
            {
                total += Math.Min((int)card.Rank, 10);
            }
        }

        while (total > 21 && acesAsEleven > 0)
        {
            total -= 10;
            acesAsEleven--;
        }

        return new BlackjackHandResult(total, acesAsEleven > 0, total > 21, cards.Count == 2 && total == 21);
    }
}
