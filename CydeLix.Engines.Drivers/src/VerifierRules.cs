using System.Text.RegularExpressions;

namespace CydeLix.Engines.Drivers;

// Which drivers Driver Verifier may be configured to check.
//
// Only a few chosen drivers at a time: verifying many drivers slows Windows down a lot.
internal static class VerifierRules
{
    public const int MaxDrivers = 10;

    // File names Verifier will take: a bare file name, no wildcards, no paths.
    private static readonly Regex FileName = new(@"^[A-Za-z0-9_.\-]{1,60}\.sys$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The regex admits a leading '-' and "..", so both are refused separately; for example
    /// "-x.sys" fails here.
    /// </summary>
    public static bool IsDriverFileName(string? name) =>
        name != null && FileName.IsMatch(name) && !name.StartsWith('-') && !name.Contains("..");

    // Published by Microsoft rather than by the hardware vendor. Checking these rarely helps and can stop
    // Windows from starting.
    public static bool IsMicrosoftDriver(KernelDriverInfo k) =>
        k.Signature == DriverSignature.Microsoft
        || (k.Company?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ?? false);

    // `installed` is the current kernel driver list keyed by file name (case-insensitive). Returns null when
    // the selection is acceptable, otherwise the reason to show instead of running anything.
    public static string? Validate(IReadOnlyList<string> names, bool acknowledged, IReadOnlyDictionary<string, KernelDriverInfo> installed)
    {
        // The checks run in order and the first failure is the only message shown.
        if (names.Count == 0)
            return "Choose at least one driver.";
        if (names.Count > MaxDrivers)
            return $"Choose up to {MaxDrivers} drivers at a time. Verifying many drivers slows Windows down a lot.";

        string? bad = names.FirstOrDefault(n => !IsDriverFileName(n));
        if (bad != null)
            return $"{bad} is not a driver file name. Use names such as mydriver.sys, without wildcards or folders.";

        // A name passes only when it is a key of installed, so its case must match the
        // dictionary's comparer.
        string? missing = names.FirstOrDefault(n => !installed.ContainsKey(n));
        if (missing != null)
            return $"No driver file named {missing} is registered on this PC.";

        // Names are valid and present by now, so the indexer cannot throw.
        var inOpSys = names.Where(n => IsMicrosoftDriver(installed[n])).ToList();
        // Acknowledgment is required for every selection; naming Windows drivers only changes the
        // warning shown.
        if (!acknowledged)
            return inOpSys.Count > 0
                ? $"{string.Join(", ", inOpSys)} ship with Windows. Verifying them rarely helps and can stop Windows from starting. Confirm that you understand the risk to continue."
                : "Driver Verifier can slow Windows down and make it fail to start. Confirm that you understand the risk to continue.";
        return null;
    }
}
