namespace Galvaza.Shared.Cards;

/// <summary>
/// A named pile of cards drawn from the top.
/// </summary>
public sealed class CardPile
{
    private readonly List<Card> _cards = new();

    public CardPile(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public int Count => _cards.Count;

    public static CardPile CreateStandard52CardDeck(string name)
    {
        var pile = new CardPile(name);
        foreach (Suit suit in Enum.GetValues<Suit>())
            foreach (Rank rank in Enum.GetValues<Rank>())
                pile._cards.Add(new Card(rank, suit));
        return pile;
    }

    public void Shuffle() => Random.Shared.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_cards));

    public bool TryDraw(out Card card)
    {
        card = default;
        if (_cards.Count == 0) return false;
        card = _cards[^1];
        _cards.RemoveAt(_cards.Count - 1);
        return true;
    }
}
