namespace Galvaza.Shared.Cards;

public enum Rank
{
    Two = 2, Three, Four, Five, Six, Seven, Eight, Nine, Ten, Jack, Queen, King, Ace
}

public enum Suit
{
    Clubs, Diamonds, Hearts, Spades
}

/// <summary>A playing card, written like "Ace of Hearts".</summary>
public readonly record struct Card(Rank Rank, Suit Suit)
{
    public override string ToString() => $"{Rank} of {Suit}";
}
