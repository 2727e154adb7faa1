using System.Text;

namespace Galvaza.Shared.Roman;

public static class RomanNumeralConverter
{
    private static readonly (int Value, string Numeral)[] Numerals =
    {
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
        (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
    };

    /// <summary>Writes 1..3999 as a Roman numeral; other numbers throw.</summary>
    public static string ToRoman(int number)
    {
        if (number < 1 || number > 3999)
            throw new ArgumentOutOfRangeException(nameof(number), number, "Roman numerals cover 1 to 3999.");

        var sb = new StringBuilder();
        foreach (var (value, numeral) in Numerals)
        {
            while (number >= value)
            {
                sb.Append(numeral);
                number -= value;
            }
        }
        return sb.ToString();
    }

    /// <summary>Reads a Roman numeral in its standard form; a malformed numeral throws.</summary>
    public static int FromRoman(string roman)
    {
        string text = roman.Trim().ToUpperInvariant();
        int total = 0, pos = 0;
        foreach (var (value, numeral) in Numerals)
        {
            while (text.AsSpan(pos).StartsWith(numeral))
            {
                total += value;
                pos += numeral.Length;
            }
        }

        // Only the standard form is accepted: "IIII" or "VX" read back differently.
        if (pos != text.Length || total < 1 || total > 3999 || ToRoman(total) != text)
            throw new FormatException($"'{roman}' is not a valid Roman numeral.");
        return total;
    }
}
