namespace Galvaza.Shared.Bag;

/// <summary>
/// A bag of items drawn at random without replacement.
/// </summary>
public sealed class Bag<T>
{
    private readonly List<T> _items;

    public Bag(IEnumerable<T> items)
    {
        _items = new List<T>(items);
    }

    /// <summary>Removes and returns up to <paramref name="count"/> random items; fewer when the bag runs out.</summary>
    public List<T> Draw(int count)
    {
        var drawn = new List<T>();
        while (drawn.Count < count && _items.Count > 0)
        {
            int index = Random.Shared.Next(_items.Count);
            drawn.Add(_items[index]);
            _items.RemoveAt(index);
        }
        return drawn;
    }

    /// <summary>Removes and returns every remaining item in random order.</summary>
    public List<T> DrawAll() => Draw(_items.Count);
}
