namespace CydeLix.Engines.Drivers;

using System.Text;

/// <summary>
/// Reads an INF file far enough to tell its provider, class and version apart. This reader only
/// has to be right about the [Version] section and the [Strings] table, so that a driver's name in
/// the inventory is the manufacturer's rather than the "%MfgName%" placeholder written into the
/// file.
/// </summary>
internal static class InfParser
{
    public static InfInfo Parse(string text)
    {
        Dictionary<string, List<string>> sections = Split(text);
        sections.TryGetValue("version", out List<string>? version);

        // The default [Strings] table is read first, so its values win; the localized tables
        // ("strings.0404", and so on) only fill in tokens it does not define.
        Dictionary<string, string> strings = new(StringComparer.OrdinalIgnoreCase);
        // Section names are lowercased by Split, so "strings" and the "strings." prefix match
        // regardless of the file's casing.
        foreach (string key in sections.Keys
            .Where(k => k == "strings")
            .Concat(sections.Keys.Where(k => k.StartsWith("strings.") && k != "strings")))
        {
            foreach ((string name, string value) in KeyValues(sections[key]))
            {
                // TryAdd keeps the first definition, so the default table beats every localized
                // one and an earlier line beats a later duplicate.
                strings.TryAdd(name, Unquote(value));
            }
        }

        Dictionary<string, string> kv = new(StringComparer.OrdinalIgnoreCase);
        if (version is not null)
        {
            foreach ((string key, string value) in KeyValues(version))
            {
                // A repeated key in [Version] keeps its first value.
                kv.TryAdd(key, value);
            }
        }

        DateTime? date = null;
        string? driverVersion = null;
        string? driverVer = Value("DriverVer", kv, strings);
        // An empty DriverVer leaves both date and version null.
        if (driverVer is not null && driverVer.Length > 0)
        {
            // The limit of 2 keeps any further commas inside the version part: "1/2/2020,1.0,x"
            // gives "1/2/2020" and "1.0,x".
            string[] parts = driverVer.Split(',', 2, StringSplitOptions.TrimEntries);
            if (DateTime.TryParseExact(
                    parts[0],
                    ["M/d/yyyy", "MM/dd/yyyy"],
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out DateTime parsed))
            {
                date = parsed;
            }
            if (parts.Length > 1 && parts[1].Length > 0)
            {
                driverVersion = parts[1];
            }
        }

        return new InfInfo(
            Provider: Value("Provider", kv, strings),
            ClassName: Value("Class", kv, strings),
            DriverDate: date,
            DriverVersion: driverVersion,
            CatalogFile: Value("CatalogFile.NTamd64", kv, strings)
                         ?? Value("CatalogFile.NTarm64", kv, strings)
                         ?? Value("CatalogFile", kv, strings)
                         ?? Value("CatalogFile.NT", kv, strings));
    }

    private static string? Value(string key, Dictionary<string, string> kv, Dictionary<string, string> strings)
        => kv.TryGetValue(key, out string? raw) ? Substitute(Unquote(raw), strings) : null;

    private static string Unquote(string v)
    {
        v = v.Trim();
        // Only one matching outer pair of quotes is removed: "\"Contoso\"" becomes Contoso, and a
        // lone quote stays.
        return v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1] : v;
    }

    private static string Substitute(string value, Dictionary<string, string> strings)
    {
        if (!value.Contains('%'))
        {
            return value;
        }
        StringBuilder sb = new();
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != '%')
            {
                sb.Append(value[i]);
                continue;
            }
            // "%Mfg% Inc" with Mfg=Contoso becomes "Contoso Inc"; a replacement is not searched
            // again for tokens.
            int end = value.IndexOf('%', i + 1);
            // An unmatched '%' is literal.
            if (end < 0)
            {
                sb.Append(value[i..]);
                break;
            }
            string token = value[(i + 1)..end];
            if (token.Length == 0)
            {
                // "%%" is a literal percent sign.
                sb.Append('%');
            }
            else if (strings.TryGetValue(token, out string? replacement))
            {
                sb.Append(replacement);
            }
            else
            {
                // Leave tokens that are not defined by this file as they are.
                sb.Append('%').Append(token).Append('%');
            }
            // Skips past the closing '%', which the loop increment then steps over.
            i = end;
        }
        return sb.ToString();
    }

    private static IEnumerable<KeyValuePair<string, string>> KeyValues(List<string> lines)
    {
        foreach (string line in lines)
        {
            int equals = line.IndexOf('=');
            // A line with no key before the "=" is skipped.
            if (equals > 0)
            {
                // Quotes around a key are dropped so that "\"DriverVer\"" is found as DriverVer.
                string name = line[..equals].Trim().Trim('"');
                yield return new KeyValuePair<string, string>(name, line[(equals + 1)..].Trim());
            }
        }
    }

    private static Dictionary<string, List<string>> Split(string text)
    {
        Dictionary<string, List<string>> sections = new(StringComparer.OrdinalIgnoreCase);
        List<string>? current = null;
        StringBuilder folded = new();

        // Normalizing CRLF first keeps a stray '\r' from ending up in values or section names.
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = StripComment(raw).Trim();
            if (folded.Length > 0)
            {
                // A fold: the previous line ended with a backslash, which continues it onto
                // this one.
                line = folded + line;
                folded.Clear();
            }
            if (line.EndsWith('\\'))
            {
                // The trailing backslash is replaced by one space, so "a \" followed by "b" joins
                // as "a b".
                folded.Append(line[..^1].TrimEnd()).Append(' ');
                continue;
            }
            if (line.Length == 0)
            {
                continue;
            }
            // Lowercased names make section lookups case-insensitive even though the dictionary
            // already ignores case.
            if (line[0] == '[' && line.EndsWith(']'))
            {
                string name = line[1..^1].Trim().ToLowerInvariant();
                // A section header that appears twice appends to the same list rather than
                // replacing it.
                if (!sections.TryGetValue(name, out current))
                {
                    sections[name] = current = [];
                }
                continue;
            }
            // Lines before the first section header have no section and are dropped.
            current?.Add(line);
        }
        return sections;
    }

    /// <summary>
    /// INF comments run from ';' to the end of the line, but a semicolon inside a quoted value is
    /// part of the value.
    /// </summary>
    private static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            // Each quote toggles the state, so a ';' after an even number of quotes starts a
            // comment.
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (line[i] == ';' && !quoted)
            {
                return line[..i];
            }
        }
        return line;
    }
}
