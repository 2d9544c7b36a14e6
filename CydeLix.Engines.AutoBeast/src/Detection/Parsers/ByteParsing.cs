/*
 * Turns the leading size in text such as "1.5 MiB" into a whole byte count. A compiled regex
 * captures the number and an optional unit. The number is parsed in invariant culture after
 * thousands commas are dropped, and the unit picks a power-of-1024 multiplier. Blank text, no
 * match, a negative number or a product above long.MaxValue gives null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.AutoBeast.Detection.Parsers;

/// <summary>
/// Locale-invariant parser for a leading human-readable size ("2 GB", "1.5 MiB").
/// Invalid text returns null; never a guess.
/// </summary>
public static class ByteParsing
{
    /// <summary>
    /// The number must begin with a digit or a dot, and \b needs a word boundary after it, so
    /// "5xyz" does not match.
    /// </summary>
    private static readonly Regex Pattern = new(
        "^\\s*(?<n>\\d[\\d,]*(?:\\.\\d+)?|\\.\\d+)\\s*(?<u>bytes?|kib|mib|gib|tib|pib|kb|mb|gb|tb|pb|k|m|g|t|b)?\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static long? ParseHumanBytes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var m = Pattern.Match(text);
        if (!m.Success)
        {
            return null;
        }
        if (!double.TryParse(m.Groups["n"].Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            || double.IsNaN(n) || double.IsInfinity(n) || n < 0)
        {
            return null;
        }
        var unit = m.Groups["u"].Value.ToLowerInvariant();
        // Decimal and binary spellings share a multiplier: "kb" and "kib" both mean 1024, and no
        // unit means bytes.
        double multiplier = unit switch
        {
            "b" or "byte" or "bytes" or "" => 1,
            "k" or "kb" or "kib" => 1024,
            "m" or "mb" or "mib" => 1024.0 * 1024,
            "g" or "gb" or "gib" => 1024.0 * 1024 * 1024,
            "t" or "tb" or "tib" => 1024.0 * 1024 * 1024 * 1024,
            "pb" or "pib" => 1024.0 * 1024 * 1024 * 1024 * 1024,
            _ => 1,
        };
        var result = n * multiplier;
        if (result > long.MaxValue)
        {
            return null;
        }
        // For example, "1.5 MiB" gives 1.5 × 1048576 = 1572864, and any fraction of a byte is
        // rounded.
        return (long)Math.Round(result);
    }
}
