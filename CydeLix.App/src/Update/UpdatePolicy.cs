using System.Text.RegularExpressions;

namespace CydeLix.App.Update;

/// <summary>
/// NotesSigned is only set on the UpToDate and Newer verdicts. A rejection always leaves it false.
/// </summary>
internal sealed record UpdateDecision(UpdateVerdict Verdict, string? Reason = null, bool NotesSigned = false);

/// <summary>
/// Checks a manifest against the signature and the release conventions (version shape,
/// archive name, size, checksum) and compares its version with the installed one.
/// </summary>
internal static class UpdatePolicy
{
    /// <summary>
    /// This is 250 MiB (250 × 1,048,576).
    /// </summary>
    public const long MaxZipBytes = 262_144_000;

    /// <summary>
    /// This allows exactly three numeric parts with 1–5 digits each, so a fourth part or a suffix
    /// such as "-beta" is refused.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        // The regex gates the text first, so Version.TryParse only ever sees major.minor.patch. On
        // failure, version is left as 0.0.0.
        return text != null && VersionPattern.IsMatch(text) && Version.TryParse(text, out version);
    }

    public static int Compare(string left, string right)
        => ToVersion(left).CompareTo(ToVersion(right));

    internal static Version ToVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return new Version(0, 0, 0);
        }

        // Only the leading digits and dots are kept, so "1.5.92-beta" compares as 1.5.92. Missing
        // parts (-1 in Version) become 0, so "1.5" equals "1.5.0". Anything unparseable ranks as
        // 0.0.0, below every real version.
        return Version.TryParse(new string(s.Trim().TakeWhile(c => char.IsAsciiDigit(c) || c == '.').ToArray()), out var v)
            ? new Version(Math.Max(v.Major, 0), Math.Max(v.Minor, 0), Math.Max(v.Build, 0))
            : new Version(0, 0, 0);
    }

    /// <summary>The archive's file name for a version.</summary>
    public static string ExpectedFileName(string version) => $"CydeLix-{version}-win-x64.zip";

    public static UpdateDecision Evaluate(UpdateManifest m, string currentVersion, UpdateVerifier verifier)
    {
        // The signature is checked before the shape rules, so every later check reads only values
        // that were signed.
        if (!verifier.Verify(m))
        {
            return new UpdateDecision(UpdateVerdict.Rejected,
                "The signature does not verify with the built-in key (or the manifest is unsigned).");
        }

        if (!TryParseVersion(m.Version, out _))
        {
            return new UpdateDecision(UpdateVerdict.Rejected,
                $"The version \"{m.Version}\" is not major.minor.patch.");
        }

        // The file name is part of the signature; it must also be exactly the name the
        // version implies, so a signed manifest cannot point at another release's archive.
        if (!string.Equals(m.File, ExpectedFileName(m.Version), StringComparison.Ordinal))
        {
            return new UpdateDecision(UpdateVerdict.Rejected,
                $"The file name \"{m.File}\" is not {ExpectedFileName(m.Version)}.");
        }

        // A zero or negative size is refused, as is anything above MaxZipBytes.
        if (m.Bytes <= 0 || m.Bytes > MaxZipBytes)
        {
            return new UpdateDecision(UpdateVerdict.Rejected,
                $"The size {m.Bytes} bytes is outside {1} byte to {MaxZipBytes} bytes.");
        }

        if (!Sha256Pattern.IsMatch(m.Sha256))
        {
            return new UpdateDecision(UpdateVerdict.Rejected, "The checksum is not a SHA-256 hex string.");
        }

        // Whether the notes about to be shown are covered by the signature.
        var notesSigned = m.NotesAreSigned;
        // An equal or older version is reported as UpToDate, so a signed older manifest never
        // triggers a downgrade.
        return Compare(m.Version, currentVersion) <= 0
            ? new UpdateDecision(UpdateVerdict.UpToDate, NotesSigned: notesSigned)
            : new UpdateDecision(UpdateVerdict.Newer, NotesSigned: notesSigned);
    }

}
