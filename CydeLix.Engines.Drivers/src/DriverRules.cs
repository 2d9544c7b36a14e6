using System.Globalization;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Drivers;

/// <summary>Pure (Windows-free) driver-hygiene decisions, unit-testable.</summary>
internal static class DriverRules
{
    /// <summary>WinVerifyTrust return codes meaning the file carries no usable signature.</summary>
    public const int TrustENoSignature = unchecked((int)0x800B0100);
    public const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    public const int TrustEProviderUnknown = unchecked((int)0x800B0001);

    /// <summary>Classes whose drivers are needed for the machine to boot or do basic display/input.
    /// Never offer these for deletion — even a stale package can be the only driver for the bus.</summary>
    private static readonly HashSet<string> CriticalClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Computer", "DiskDrive", "HDC", "SCSIAdapter", "Volume", "VolumeSnapshot",
        "Processor", "Display", "Keyboard", "Mouse", "HIDClass", "Net", "USB", "Bluetooth",
    };

    public static bool IsCriticalClass(string? className)
        => !string.IsNullOrEmpty(className) && CriticalClasses.Contains(className);

    /// <summary>OEM (non-inbox) packages are the ones with an OEMnn.inf published name.</summary>
    public static bool IsInbox(string? infName)
        => string.IsNullOrEmpty(infName) || !IsPublishedName(Path.GetFileName(infName));

    public static bool IsPublishedName(string? name)
        => name != null && Regex.IsMatch(name, @"^oem\d+\.inf$", RegexOptions.IgnoreCase);

    /// <summary>NVIDIA 4-part build (e.g. 32.0.15.9174) -> marketing version (e.g. 591.74).</summary>
    public static string? NvidiaMarketingVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var parts = version.Trim().Split('.');
        // Each part must be non-empty ASCII digits, so "1..2.3" or a build with a letter suffix
        // gives null instead of a wrong version.
        if (parts.Length != 4 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit))) return null;
        var digits = string.Concat(parts);
        // Fewer than five digits in total cannot fill the three-plus-two split below, so null is
        // returned rather than a short string.
        if (digits.Length < 5) return null;
        // Only the last five digits of all four parts joined count: 32.0.15.9174 joins to
        // "320159174", whose tail "59174" splits into "591" and "74", giving "591.74".
        var tail = digits[^5..];
        return $"{tail[..3]}.{tail[3..]}";
    }

    public static bool IsNvidia(string? provider, string? manufacturer)
        => provider?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true
        || manufacturer?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true;

    public static bool IsIntel(string? provider, string? manufacturer)
        => provider?.Contains("Intel", StringComparison.OrdinalIgnoreCase) == true
        || manufacturer?.Contains("Intel", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>AMD/ATI packages: provider "Advanced Micro Devices, Inc." / "ATI Technologies Inc.",
    /// manufacturer "AMD" / (older) "Advanced Micro Devices".</summary>
    public static bool IsAmd(string? provider, string? manufacturer)
        => new[] { provider, manufacturer }.Any(v => v is not null
            && (v.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)
                || v.Contains("AMD", StringComparison.Ordinal)
                || v.Contains("ATI Technologies", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Intel Graphics (iGPU) 4-part build like 32.0.101.6824 -> marketing version
    /// "101.6824": the third and fourth parts.</summary>
    public static string? IntelMarketingVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var parts = version.Trim().Split('.');
        if (parts.Length != 4 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit))) return null;
        // Third part is a three-digit revision starting with "1" (101, 102), fourth part has four digits.
        if (parts[2].Length != 3 || parts[2][0] != '1' || parts[3].Length != 4) return null;
        return parts[2] + "." + parts[3];
    }

    /// <summary>AMD DriverVersion registry value like "31.0.12023.3033" -> the trimmed value when it
    /// is 2 to 4 dotted numeric parts of at most 16 characters, otherwise null.</summary>
    public static string? CleanAmdVersion(string? raw)
    {
        var v = raw?.Trim();
        // Sixteen characters is the length cap; a longer or non-numeric value, or one with more
        // than four parts, gives null.
        return string.IsNullOrEmpty(v) || v.Length > 16
            || !Regex.IsMatch(v, @"^\d+(\.\d+){1,3}$") ? null : v;
    }

    /// <summary>Driver-store folder name "name.inf_amd64_hash" -> original inf name (lowercase-safe:
    /// the hash is case-ambiguous, so matching is case-insensitive).</summary>
    public static string? OriginalNameFromStoreFolder(string? folderName)
    {
        if (string.IsNullOrEmpty(folderName)) return null;
        // The hash group needs six or more hex digits, and the lazy name group stops at the first
        // ".inf_", so "a.inf_amd64_0123abcd" yields "a.inf", while a folder with a shorter or
        // non-hex suffix yields null.
        var m = Regex.Match(folderName, @"^(?<n>.+?\.inf)_[A-Za-z0-9]+_[0-9A-Fa-f]{6,}$", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups["n"].Value : null;
    }

    /// <summary>HKLM\SYSTEM\CurrentControlSet\Services\&lt;svc&gt;\Start value -> enum.</summary>
    public static DriverStart StartFromRegistry(int start) => start switch
    {
        0 => DriverStart.Boot,
        1 => DriverStart.System,
        2 => DriverStart.Auto,
        4 => DriverStart.Disabled,
        _ => DriverStart.Demand,
    };

    /// <summary>Service ImagePath value -> resolved absolute file path. Handles empty
    /// (then derive from service name), relative, \??\- and \SystemRoot-prefixed and quoted forms.</summary>
    public static string NormalizeImagePath(string? raw, string serviceName, string systemRoot)
    {
        // An empty ImagePath falls back to the default driver location: "disk" becomes
        // systemRoot\System32\drivers\disk.sys.
        if (string.IsNullOrWhiteSpace(raw)) return Path.Combine(systemRoot, "System32", "drivers", serviceName + ".sys");
        // Trimming quotes before prefix checks lets a quoted "\SystemRoot\..." value match the
        // rules below.
        var p = raw.Trim().Trim('"');
        p = p.Replace("%SystemRoot%", systemRoot, StringComparison.OrdinalIgnoreCase)
             .Replace("%windir%", systemRoot, StringComparison.OrdinalIgnoreCase);
        // The \??\ prefix is an NT-namespace marker in front of a Win32 path, so stripping the
        // four characters leaves e.g. "C:\x\y.sys".
        if (p.StartsWith(@"\??\", StringComparison.Ordinal)) return p[4..];
        // Twelve characters is the length of "\SystemRoot\", so the rest is joined under
        // systemRoot.
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(systemRoot, p[12..]);
        // Eleven characters is the length of "SystemRoot\" without the leading backslash.
        if (p.StartsWith(@"SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(systemRoot, p[11..]);
        // A path starting with a backslash but not matched above is returned as given rather than
        // joined under systemRoot.
        if (p.StartsWith('\\') || Path.IsPathRooted(p)) return p;
        // Any remaining relative path, such as "System32\drivers\x.sys", is taken relative to
        // systemRoot.
        return Path.Combine(systemRoot, p);
    }

    public static bool IsNoSignature(int result)
        => result is TrustEProviderUnknown or TrustESubjectFormUnknown or TrustENoSignature;

    /// <summary>Signer DN from WinVerifyTrust -> (Signature, SignedBy): whql / Microsoft / signed.</summary>
    public static (DriverSignature, string?) ClassifySigner(string? signer)
    {
        // With a zero result but no signer text, the file is still reported as Signed, with no
        // signer name.
        if (string.IsNullOrWhiteSpace(signer)) return (DriverSignature.Signed, null);
        // The hardware-compatibility check runs before the Microsoft prefix, so a WHQL signer
        // whose name starts with "Microsoft" is classed as Whql.
        if (signer.Contains("Windows Hardware Compatibility", StringComparison.OrdinalIgnoreCase)) return (DriverSignature.Whql, signer);
        if (signer.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) return (DriverSignature.Microsoft, signer);
        return (DriverSignature.Signed, signer);
    }

    /// <summary>Raw WinVerifyTrust result (0=TRUST_E_SUCCESS, negative HRESULT otherwise) -> (Signature, SignedBy).</summary>
    public static (DriverSignature, string?) ClassifyTrust(int result, string? signer)
    {
        if (result == 0) return ClassifySigner(signer);
        // A soft error without a known signer falls through to Unsigned, since the signer text is
        // the only evidence of a signature.
        if (SoftTrustErrors.Contains(result) && !string.IsNullOrWhiteSpace(signer)) return ClassifySigner(signer);
        return (DriverSignature.Unsigned, null);
    }

    /// <summary>Soft signature verdicts: the file has a signature blob but the provider/policy could not
    /// fully decide (cert/time/revocation quirks) — treat as "signed" when a signer is known.</summary>
    private static readonly HashSet<int> SoftTrustErrors = new()
    {
        unchecked((int)0x800B0101), // CERT_E_EXPIRED
        unchecked((int)0x800B0109), // CERT_E_UNTRUSTEDROOT
        unchecked((int)0x800B010A), // CERT_E_CHAINING
        unchecked((int)0x800B0112), // CERT_E_UNTRUSTEDCA
        unchecked((int)0x80092012), // CRYPT_E_NO_REVOCATION_CHECK
        unchecked((int)0x800B010E), // CERT_E_REVOCATION_FAILURE
        unchecked((int)0x80096005), // TRUST_E_TIME_STAMP
    };

    /// <summary>Supersession: group packages by OriginalName and Provider; within each
    /// group every package that is not InUse and has a strictly newer member (date, then version)
    /// is superseded. Only older versions are reported — the newest stays.</summary>
    public static HashSet<string> SupersededNames(IEnumerable<PackageKey> packages)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static int Compare(PackageKey a, PackageKey b)
        {
            // Nullable.Compare orders a missing date below any date, so an undated package counts
            // as older than a dated one with the same origin and provider.
            var byDate = Nullable.Compare(a.Date, b.Date);
            if (byDate != 0) return byDate;
            // Versions are only compared when dates tie, and a missing version likewise counts as
            // older.
            if (a.Version is null && b.Version is null) return 0;
            if (a.Version is null) return -1;
            if (b.Version is null) return 1;
            return a.Version.CompareTo(b.Version);
        }
        // Grouping lowercases both keys, so names and providers that differ only in case land in
        // the same group.
        foreach (var group in packages.GroupBy(p => (OriginOf: p.OriginalName.ToLowerInvariant(), ProviderOf: p.Provider.ToLowerInvariant())))
        {
            var list = group.ToList();
            foreach (var p in list)
            {
                // A package in use is never reported, even when a newer member exists, so the
                // in-use driver is never offered for removal.
                if (p.InUse) continue;
                // Superseded when another member of the group is strictly newer.
                var newerExists = list.Any(o => !ReferenceEquals(o, p) && Compare(o, p) > 0);
                // Published names go into a case-insensitive set, so a name appearing twice is
                // reported once.
                if (newerExists) result.Add(p.PublishedName);
            }
        }
        return result;
    }

    /// <summary>Version parser tolerant of 2-part ("10.0") up to 4-part, returns null on garbage.</summary>
    public static Version? ParseVersion(string? v) => Version.TryParse(v, out var ver) ? ver : null;

    /// <summary>LowerFilters/UpperFilters entries that reference a missing service — each one
    /// turns a whole device class into Code-19/31 failures after an uninstall leftover.</summary>
    public static List<ClassFilterIssue> DetectFilterIssues(
        IEnumerable<ClassFilterInput> classes, Func<string, bool> serviceExists)
    {
        var issues = new List<ClassFilterIssue>();
        foreach (var (classGuid, className, upper, lower) in classes)
        foreach (var (kind, entries) in new[] { (FilterKind.Upper, upper), (FilterKind.Lower, lower) })
        foreach (var f in entries.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // serviceExists is called once per distinct filter name per class and kind.
            if (serviceExists(f)) continue;
            issues.Add(new ClassFilterIssue
            {
                ClassGuid = classGuid,
                ClassName = className,
                Kind = kind,
                Filter = f,
                Reason = $"No service named {f} exists; devices of this class can fail with code 19, 31, 32, 39 or 41.",
            });
        }
        return issues;
    }

    /// <summary>Well-known bug check code names.</summary>
    private static readonly Dictionary<long, string> BugCheckNames = new()
    {
        [0x0A] = "IRQL_NOT_LESS_OR_EQUAL",
        [0x18] = "REFERENCE_BY_POINTER",
        [0x19] = "BAD_POOL_HEADER",
        [0x1A] = "MEMORY_MANAGEMENT",
        [0x1E] = "KMODE_EXCEPTION_NOT_HANDLED",
        [0x24] = "NTFS_FILE_SYSTEM",
        [0x3B] = "SYSTEM_SERVICE_EXCEPTION",
        [0x3D] = "INTERRUPT_EXCEPTION_NOT_HANDLED",
        [0x44] = "MULTIPLE_IRP_COMPLETE_REQUESTS",
        [0x4E] = "PFN_LIST_CORRUPT",
        [0x50] = "PAGE_FAULT_IN_NONPAGED_AREA",
        [0x51] = "REGISTRY_ERROR",
        [0x77] = "KERNEL_STACK_INPAGE_ERROR",
        [0x7A] = "KERNEL_DATA_INPAGE_ERROR",
        [0x7B] = "INACCESSIBLE_BOOT_DEVICE",
        [0x7E] = "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
        [0x7F] = "UNEXPECTED_KERNEL_MODE_TRAP",
        [0x8E] = "KERNEL_MODE_EXCEPTION_NOT_HANDLED",
        [0x9C] = "MACHINE_CHECK_EXCEPTION",
        [0x9F] = "DRIVER_POWER_STATE_FAILURE",
        [0xA0] = "INTERNAL_POWER_ERROR",
        [0xA5] = "ACPI_BIOS_ERROR",
        [0xB8] = "ATTEMPTED_SWITCH_FROM_DPC",
        [0xBE] = "ATTEMPTED_WRITE_TO_READONLY_MEMORY",
        [0xC1] = "SPECIAL_POOL_DETECTED_MEMORY_CORRUPTION",
        [0xC2] = "BAD_POOL_CALLER",
        [0xC4] = "DRIVER_VERIFIER_DETECTED_VIOLATION",
        [0xC5] = "DRIVER_CORRUPTED_EXPOOL",
        [0xC9] = "DRIVER_VERIFIER_IOMANAGER_VIOLATION",
        [0xCA] = "PNP_DETECTED_FATAL_ERROR",
        [0xD1] = "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
        [0xD3] = "DRIVER_PORTION_MUST_BE_NONPAGED",
        [0xD5] = "DRIVER_PAGE_FAULT_IN_FREED_SPECIAL_POOL",
        [0xD6] = "DRIVER_PAGE_FAULT_BEYOND_END_OF_ALLOCATION",
        [0xD8] = "DRIVER_USED_EXCESSIVE_PTES",
        [0xE2] = "MANUALLY_INITIATED_CRASH",
        [0xEA] = "THREAD_STUCK_IN_DEVICE_DRIVER",
        [0xEF] = "CRITICAL_PROCESS_DIED",
        [0xF4] = "CRITICAL_OBJECT_TERMINATION",
        [0xF7] = "DRIVER_OVERRAN_STACK_BUFFER",
        [0xFC] = "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY",
        [0xFE] = "BUGCODE_USB_DRIVER",
        [0x101] = "CLOCK_WATCHDOG_TIMEOUT",
        [0x109] = "CRITICAL_STRUCTURE_CORRUPTION",
        [0x10D] = "WDF_VIOLATION",
        [0x113] = "VIDEO_DXGKRNL_FATAL_ERROR",
        [0x116] = "VIDEO_TDR_FAILURE",
        [0x117] = "VIDEO_TDR_TIMEOUT_DETECTED",
        [0x119] = "VIDEO_SCHEDULER_INTERNAL_ERROR",
        [0x124] = "WHEA_UNCORRECTABLE_ERROR",
        [0x12B] = "FAULTY_HARDWARE_CORRUPTED_PAGE",
        [0x133] = "DPC_WATCHDOG_VIOLATION",
        [0x139] = "KERNEL_SECURITY_CHECK_FAILURE",
        [0x13A] = "KERNEL_MODE_HEAP_CORRUPTION",
        [0x141] = "VIDEO_ENGINE_TIMEOUT_DETECTED",
        [0x154] = "UNEXPECTED_STORE_EXCEPTION",
    };

    /// <summary>Bug checks typically produced by a kernel-mode driver.</summary>
    private static readonly HashSet<long> DriverBugChecks = new()
    {
        0x0A, 0xD1, 0xD3, 0xD5, 0xD6, 0xD8,
        0xC4, 0xC9,
        0xCA, 0x9F,
        0x7E, 0x3B,
        0x116, 0x117, 0x119, 0x113, 0x141,
        0xFC, 0x10D,
        0xEA,
        0xF7,
        0xFE,
        0x133,
        0xC5,
    };

    /// <summary>Bug checks indicating memory/pool corruption.</summary>
    private static readonly HashSet<long> MemoryBugChecks = new()
    {
        0x1A, 0x50, 0x4E, 0x19, 0xC2, 0xC5, 0xD1, 0x12B, 0x139, 0xC1, 0x13A,
    };

    public static string? BugCheckName(long code) => BugCheckNames.TryGetValue(code, out var n) ? n : null;

    public static bool IsDriverRelated(long code) => DriverBugChecks.Contains(code);

    public static bool IsMemoryRelated(long code) => MemoryBugChecks.Contains(code);

    public static BugCheckInfo? ParseBugCheck(string? text, DateTime utc, string? dumpPath = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first hex token counts, with an optional parenthesised parameter list right
        // after it; a code over eight hex digits is not accepted as a whole.
        var m = Regex.Match(text, @"0x(?<c>[0-9a-fA-F]{1,8})\s*(?:\((?<p>[^)]*)\))?");
        // Codes are normalised to eight lowercase hex digits, so "0xD1" and "0x000000d1" map to
        // the same name and sets.
        if (!m.Success || !long.TryParse(m.Groups["c"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)) return null;
        // Blank parameters are dropped after trimming, and an empty list becomes null rather than
        // an empty array.
        var parts = m.Groups["p"].Success ? m.Groups["p"].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : null;
        return new BugCheckInfo
        {
            Utc = utc,
            Code = $"0x{code:x8}",
            Name = BugCheckName(code),
            DriverRelated = IsDriverRelated(code),
            MemoryRelated = IsMemoryRelated(code),
            Parameters = parts is { Length: > 0 } ? parts : null,
            DumpPath = string.IsNullOrWhiteSpace(dumpPath) ? null : dumpPath,
        };
    }

    /// <summary>Driver-store package as seen by the supersession check.</summary>
    public sealed record PackageKey(string PublishedName, string OriginalName, string Provider, DateTime? Date, Version? Version, bool InUse);

    /// <summary>Device class with its UpperFilters/LowerFilters registry values.</summary>
    public sealed record ClassFilterInput(string ClassGuid, string ClassName, string[] Upper, string[] Lower);
}
