/*
 * Turns the process's argument tokens into an immutable options record, and turns selected options
 * back into tokens for a relaunched instance. Parse makes one pass over the tokens. TryGetSwitch
 * recognises each switch, and its value comes from an inline suffix or, through NextValue, from
 * the following token. Each value is checked, and a failed check leaves the field as it was.
 * ToForwardArgs chooses the options that carry over to a relaunch, and Join with Quote escapes
 * tokens into one command line. NormalizePath repairs the path values given to analyze, source and
 * target.
 */
using System.Globalization;
using System.Text;

namespace CydeLix.App.Host;

internal sealed record CommandLineOptions
{
    public string? AnalyzePath { get; init; }
    public string? RunProfileId { get; init; }
    public bool Minimized { get; init; }
    public bool FromElevation { get; init; }
    public string? LaunchedBySid { get; init; }
    public bool ApplyUpdate { get; init; }
    public string? UpdateSource { get; init; }
    public string? UpdateTarget { get; init; }
    public int? WaitPid { get; init; }
    public long? WaitStartTicks { get; init; }
    public bool SwapOnly { get; init; }
    public string? RelaunchPayload { get; init; }
    public string? UpdatedFrom { get; init; }
    public string? UpdateFailed { get; init; }
    public IReadOnlyList<string> Unknown { get; init; } = Array.Empty<string>();

    public bool IsHeadless => !string.IsNullOrEmpty(RunProfileId);
    /// <summary>
    /// Only analyze, profile and minimized count here, so a launch carrying only update or
    /// elevation switches still reports empty.
    /// </summary>
    public bool IsEmpty => AnalyzePath is null && RunProfileId is null && !Minimized;

    public static CommandLineOptions Parse(IReadOnlyList<string> args)
    {
        string? analyzePath = null;
        string? runProfileId = null;
        string? launchedBySid = null;
        string? updateSource = null;
        string? updateTarget = null;
        string? relaunchPayload = null;
        string? updatedFrom = null;
        string? updateFailed = null;
        int? waitPid = null;
        long? waitStartTicks = null;
        var minimized = false;
        var fromElevation = false;
        var applyUpdate = false;
        var swapOnly = false;
        var unknown = new List<string>();

        // NextValue may advance i, so a token consumed as a value is never examined as a switch
        // itself.
        for (var i = 0; i < args.Count; i++)
        {
            // A null element becomes "", which TryGetSwitch rejects, so it is recorded in Unknown
            // as an empty string.
            var raw = args[i] ?? "";
            if (!TryGetSwitch(raw, out var name, out var inlineValue))
            {
                unknown.Add(raw);
                continue;
            }

            // Names arrive lowercased, so "--Analyze" and "/ANALYZE" match the same case. A
            // repeated switch overwrites the earlier value.
            switch (name)
            {
                case "analyze":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    // An empty value is accepted here, unlike the cases below: "--analyze=" yields
                    // an AnalyzePath of "".
                    if (value is null) continue;
                    analyzePath = NormalizePath(value);
                    break;
                }
                case "profile" or "run-profile" or "runprofile":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    runProfileId = value.Trim();
                    break;
                }
                case "minimized" or "minimised" or "tray":
                    minimized = true;
                    break;
                case "from-elevation" or "fromelevation":
                    fromElevation = true;
                    break;
                case "launched-by" or "launchedby":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    // A value that fails the SID shape check is still consumed, so it does not
                    // reappear as an unknown token.
                    if (value is null || !IsSid(value)) continue; // strict: drop a malformed value.
                    launchedBySid = value.Trim();
                    break;
                }
                case "apply-update":
                    applyUpdate = true;
                    break;
                case "source":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    updateSource = NormalizePath(value); // non-existent ⇒ apply-time failure
                    break;
                }
                case "target":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    updateTarget = NormalizePath(value);
                    break;
                }
                case "wait-pid":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    // Zero and negative ids are dropped, as are non-numbers: "--wait-pid 0" leaves
                    // WaitPid null.
                    if (!int.TryParse(value, out var pid) || pid <= 0) continue; // strict
                    waitPid = pid;
                    break;
                }
                case "wait-start":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    // NumberStyles.None rejects signs, surrounding whitespace and group
                    // separators, so only a bare digit string parses.
                    if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                        || ticks <= 0) continue; // strict
                    waitStartTicks = ticks;
                    break;
                }
                case "swap-only":
                    swapOnly = true;
                    break;
                case "relaunch":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    relaunchPayload = value.Trim();
                    break;
                }
                case "updated-from":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    // The value is limited to 40 characters of ASCII letters, digits, '-', '.' and
                    // '_'; anything else leaves UpdatedFrom null.
                    if (value is null || value.Length > 40) continue;
                    if (!value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) continue;
                    updatedFrom = value;
                    break;
                }
                case "update-failed":
                {
                    var value = inlineValue ?? NextValue(args, ref i);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    // Long messages are cut rather than dropped: a 500-character value keeps its
                    // first 300 characters.
                    updateFailed = value.Length <= 300 ? value : value[..300];
                    break;
                }
                default:
                    // The raw token is kept with any inline value. A separate value after an
                    // unrecognised switch is not consumed, so it lands in Unknown as its own
                    // entry.
                    unknown.Add(raw);
                    break;
            }
        }

        return new CommandLineOptions
        {
            AnalyzePath = analyzePath,
            RunProfileId = runProfileId,
            Minimized = minimized,
            FromElevation = fromElevation,
            LaunchedBySid = launchedBySid,
            Unknown = unknown,
            ApplyUpdate = applyUpdate,
            UpdateSource = updateSource,
            UpdateTarget = updateTarget,
            WaitPid = waitPid,
            WaitStartTicks = waitStartTicks,
            SwapOnly = swapOnly,
            RelaunchPayload = relaunchPayload,
            UpdatedFrom = updatedFrom,
            UpdateFailed = updateFailed,
        };
    }

    /// <summary>
    /// Plausible Windows SID (S-1-…, dash groups ending in a numeric RID). Only
    /// the shape is checked — the parent elevated us from its own token, so the value is
    /// advisory, never a security boundary.
    /// </summary>
    internal static bool IsSid(string value)
    {
        var s = value.Trim();
        // Only lengths from 5 to 184 characters pass, after trimming.
        if (s.Length < 5 || s.Length > 184) return false; // legitimate SIDs run short
        if (!s.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)) return false;
        // After the case-insensitive "S-1-" prefix, only digits and dashes are allowed.
        foreach (var c in s.AsSpan(4))
            if (!char.IsAsciiDigit(c) && c is not '-') return false;
        // The value must end in a digit: "S-1-5-18" passes, "S-1-5-" fails.
        return s[^1] != '-';
    }

    /// <summary>Args worth re-applying to a freshly launched instance after a relaunch
    /// (analyze / profile / minimized). Transient flags (from-elevation, launched-by,
    /// apply/wait/update-failed) must NOT survive — the next launch re-derives them.</summary>
    public string[] ToForwardArgs()
    {
        // The tokens are emitted in Parse's own syntax ("--run-profile" is one of its accepted
        // aliases), so feeding the result back into Parse restores these three options.
        var list = new List<string>();
        if (AnalyzePath is not null)
        {
            list.Add("--analyze");
            list.Add(AnalyzePath);
        }

        if (RunProfileId is not null)
        {
            list.Add("--run-profile");
            list.Add(RunProfileId);
        }

        if (Minimized)
            list.Add("--minimized");
        return list.ToArray();
    }

    public static string Join(IEnumerable<string> args) => string.Join(" ", args.Select(Quote));

    /// <summary>
    /// MSVC-style quoting (CommandLineToArgvW) for re-serializing tokens into the single
    /// string an elevated parent hands to the child. Backslashes are literal unless a
    /// quote or the value end follows. This only adds quoting where a token needs it —
    /// it can NOT reconstruct tokens the shell already merged.
    /// </summary>
    public static string Quote(string arg)
    {
        // A nonempty token without whitespace or quotes is returned unchanged. An empty token
        // becomes "" so it still occupies an argument slot.
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            return arg;
        var sb = new StringBuilder(arg.Length + 2).Append('"');
        for (var i = 0; i < arg.Length; i++)
        {
            // Backslashes are counted as a run, because their meaning depends on whether a quote
            // or the end of the token follows them.
            var backslashes = 0;
            while (i < arg.Length && arg[i] == '\\')
            {
                backslashes++;
                i++;
            }

            if (i == arg.Length)
            {
                // At the end, the run is doubled so the closing quote is not escaped: C:\dir\
                // becomes "C:\dir\\".
                sb.Append('\\', backslashes * 2);
                break;
            }

            // Before a quote, the run is doubled and one more backslash escapes the quote: a\"b
            // becomes "a\\\"b".
            if (arg[i] == '"')
                sb.Append('\\', backslashes * 2 + 1).Append('"');
            else
                sb.Append('\\', backslashes).Append(arg[i]);
        }

        return sb.Append('"').ToString();
    }

    private static bool TryGetSwitch(string raw, out string name, out string? inlineValue)
    {
        name = "";
        inlineValue = null;
        string body;
        // "--" is tested first so that "--x" yields "x" and not "-x". A lone "-" or "/" is not a
        // switch.
        if (raw.StartsWith("--", StringComparison.Ordinal))
            body = raw[2..];
        else if (raw.Length > 1 && (raw[0] == '-' || raw[0] == '/'))
            body = raw[1..];
        else
            return false;

        // A bare "--" or "//" has no name and is therefore treated as an ordinary token.
        if (body.Length == 0)
            return false;
        // The first '=' or ':' splits name from value, so "/analyze:C:\x" gives name "analyze" and
        // value "C:\x". A separator in the first position (sep 0) does not split.
        var sep = body.IndexOfAny(['=', ':']);
        if (sep > 0)
        {
            name = body[..sep].ToLowerInvariant();
            inlineValue = body[(sep + 1)..];
        }
        else
        {
            name = body.ToLowerInvariant();
        }

        return true;
    }

    private static string? NextValue(IReadOnlyList<string> args, ref int i)
    {
        // When no token remains, the result is null, and the caller then keeps its field
        // unchanged.
        if (i + 1 >= args.Count)
            return null;
        var next = args[i + 1];
        // Only a "--" prefix stops consumption, so in "--analyze /tray" the "/tray" token is taken
        // as the path.
        if (next.StartsWith("--", StringComparison.Ordinal))
            return null;
        i++;
        return next;
    }

    /// <summary>
    /// The working argv normalization for a shell-delivered path. CommandLineToArgvW
    /// applies 2n/(2n+1) backslash rules, so a raw path ending in a backslash plus a
    /// closing quote (<c>"D:\Data\"</c>) arrives with an orphaned trailing quote instead
    /// of the backslash; that quote is turned back into a backslash. Surrounding quotes
    /// are stripped, and a bare drive (<c>D:</c>) gets its root backslash.
    /// </summary>
    internal static string NormalizePath(string value)
    {
        var v = value.Trim();
        // Quotes are removed only when they appear at both ends.
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v[1..^1];
        // D:\Data" becomes D:\Data\, restoring the backslash the argv split turned into a quote.
        if (v.EndsWith('"')) v = v[..^1] + "\\"; // orphaned delimiter: "D:\Data""
        // A bare drive gets its root: "D:" becomes "D:\", so it names the root rather than the
        // current directory on that drive.
        if (v.Length == 2 && v[1] == ':') v += "\\";
        return v;
    }
}
