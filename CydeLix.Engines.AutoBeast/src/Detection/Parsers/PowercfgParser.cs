using System.ServiceProcess;

namespace CydeLix.Engines.AutoBeast.Detection.Parsers;

/// <summary>
/// Which hibernation states powercfg reports as available: `Hibernate` and `Fast Startup`,
/// with the raw text kept alongside.
/// </summary>
public sealed record HibernationFacts(bool HibernateAvailable, bool FastStartupAvailable, string Raw)
{
    /// <summary><c>true</c> when the raw text contains the sleep-state list header, so output
    /// whose wording this parser does not recognize can be told apart from a parsed result.</summary>
    public bool Parsed => Raw.Contains("available on this system", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Structured parser for `powercfg /A`, returning a typed fact object with the raw text kept
/// alongside it.
/// </summary>
public static class PowercfgParser
{
    /// <summary>
    /// Reads the available sleep states. Only the lines after a header containing "available on
    /// this system" (and not "not available") count, up to the next such header, and they are
    /// checked by their leading label, so "Hibernation" lines do not count as "Hibernate".
    /// </summary>
    /// <param name="output">Raw stdout of the command.</param>
    /// <returns>Availability of each setting plus the raw text.</returns>
    public static HibernationFacts ParseAvailableSleepStates(string output)
    {
        // Null input becomes an empty raw string, so Parsed reports false instead of throwing.
        string raw = output ?? "";
        bool hibernate = false;
        bool fastStartup = false;
        bool inList = false;

        foreach (string line in DismParser.Lines(raw))
        {
            // The header line itself is never checked as a state; it only switches whether the
            // lines that follow count.
            if (line.Contains("available on this system", StringComparison.OrdinalIgnoreCase))
            {
                // A "not available" header also contains "available on this system", so it must
                // turn the list off; otherwise unavailable states would read as available.
                inList = !line.Contains("not available", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inList)
            {
                continue;
            }

            // Both checks look at the start of the line only, so "Hibernate" inside a longer
            // sentence does not count.
            if (line.StartsWith("Hibernate", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("Hibernation", StringComparison.OrdinalIgnoreCase))
            {
                hibernate = true;
            }
            else if (line.StartsWith("Fast Startup", StringComparison.OrdinalIgnoreCase))
            {
                fastStartup = true;
            }
        }

        return new HibernationFacts(hibernate, fastStartup, raw);
    }
}
