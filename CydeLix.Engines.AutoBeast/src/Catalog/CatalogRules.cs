/*
 * Checks a catalog of vector definitions against rules the type system cannot express, and
 * collects every breach as one readable line instead of stopping at the first. Validate walks the
 * catalog once, checking each id for presence, case-insensitive uniqueness and shape, then passes
 * the vector to ValidateOne. ValidateOne checks text fields, mode and remediator consistency,
 * remediator-specific rules, every detector in the tree and every path template. ThrowIfInvalid
 * and AssertValid turn a non-empty result into one exception. Detectors, PathSpecs, ProbeKinds and
 * ProtectedTree are shared helpers that flatten the detector tree and classify templates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast.Detection;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>Machine checks for the catalog: everything a new vector could get wrong that the type system cannot say.</summary>
public static class CatalogRules
{
    /// <summary>The Cleaner rule ids.</summary>
    public static readonly IReadOnlySet<string> KnownCleanerRuleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "windows.temp.user", "windows.temp.system", "windows.thumbcache", "windows.iconcache",
        "windows.wer.user", "windows.wer.system", "windows.crashdumps.user", "windows.minidump",
        "windows.deliveryoptimization", "windows.update.cache", "windows.old", "windows.logs",
        "apps.logs",
        "browser.chrome.cache", "browser.edge.cache", "browser.brave.cache", "browser.opera.cache", "browser.vivaldi.cache", "browser.firefox.cache",
        "apps.discord.cache", "apps.spotify.cache", "apps.teams.cache", "apps.slack.cache", "apps.vscode.cache",
        "apps.adobe.mediacache", "apps.dev.caches", "installers.leftover",
        "gaming.shadercache.nvidia", "gaming.shadercache.amd", "gaming.shadercache.intel", "gaming.shadercache.d3d", "gaming.shadercache.steam",
        "leftovers.orphans", "leftovers.registry", "recyclebin", "windows.componentstore"
    };

    /// <summary>Only these environment roots may appear at the start of a path template.</summary>
    public static readonly IReadOnlySet<string> AllowedTemplateVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "LOCALAPPDATA", "APPDATA", "LOCALAPPDATALOW", "PROGRAMDATA", "WINDIR", "SYSTEMROOT", "SYSTEMDRIVE", "TEMP", "USERPROFILE",
        "PUBLIC", "PROGRAMFILES", "PROGRAMFILES(X86)", "ONEDRIVE", "STEAM", "EPIC", "DOWNLOADS", "DOCUMENTS", "PICTURES", "VIDEOS"
    };

    /// <summary>Probe kinds that the DISM/pnputil-backed remediators can act on in the protected stores.</summary>
    public static readonly IReadOnlySet<ProbeKind> ProtectedCapableProbeKinds = new HashSet<ProbeKind>
    { ProbeKind.ComponentStore, ProbeKind.DriverStore, ProbeKind.ReservedStorage, ProbeKind.WindowsOld };

    /// <summary>Probe kinds too slow for a quick triage.</summary>
    public static readonly IReadOnlySet<ProbeKind> SlowProbeKinds = new HashSet<ProbeKind>
    { ProbeKind.ComponentStore, ProbeKind.DriverStore, ProbeKind.WindowsInstaller, ProbeKind.PackageCache, ProbeKind.OneDriveOnDemand, ProbeKind.DockerReclaimable };

    /// <summary>Probe kinds that need their Argument.</summary>
    public static readonly IReadOnlySet<ProbeKind> ArgumentRequired = new HashSet<ProbeKind>
    { ProbeKind.SquirrelVersions, ProbeKind.Vhdx, ProbeKind.DevToolCaches, ProbeKind.DatabaseSidecars, ProbeKind.OemSupportDownloads,
      ProbeKind.SteamLeftovers, ProbeKind.MailStores, ProbeKind.Backups };

    /// <summary>Probe kinds that only attribute bytes and move nothing.</summary>
    public static readonly IReadOnlySet<ProbeKind> AttributionOnly = new HashSet<ProbeKind> { ProbeKind.DriveFacts, ProbeKind.SystemVolumeInformation };

    /// <summary>
    /// Captures the name between a pair of percent signs and excludes slashes and backslashes, so a
    /// match cannot span a path separator; "%LOCALAPPDATA%\Temp" yields group 1 "LOCALAPPDATA",
    /// which is then looked up in AllowedTemplateVariables.
    /// </summary>
    private static readonly Regex VariableRegex = new(@"%([^%\\/]+)%", RegexOptions.Compiled);
    /// <summary>
    /// One or more lower-case ASCII alphanumeric words joined by single dots or hyphens:
    /// "appx.store-cache" passes, while "Appx.cache", "a..b" and a trailing dot fail.
    /// </summary>
    private static readonly Regex IdShape = new(@"^[a-z0-9]+([.\-][a-z0-9]+)*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches \Packages\, exactly one segment, then LocalState, RoamingState or Settings, followed
    /// by a backslash or the end, ignoring case; "...\Packages\X\LocalState\Cache" matches,
    /// "...\Packages\X\LocalCache" does not.
    /// </summary>
    private static readonly Regex PackagesStateRegex = new(@"\\Packages\\[^\\]+\\(LocalState|RoamingState|Settings)(\\|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Substrings that, if found anywhere in a template (ignoring case), keep ProtectedTree from
    /// classifying it as the System32 tree.
    /// </summary>
    private static readonly string[] System32Exceptions =
        { @"\System32\FNTCACHE.DAT", @"\System32\winevt\Logs", @"\System32\LogFiles", @"\System32\config\systemprofile\AppData", @"\System32\spool\PRINTERS" };
    /// <summary>
    /// Executable base names without extension; IsElevatedCommand compares against these ignoring
    /// case, so a full path such as ...\System32\Dism.exe also counts.
    /// </summary>
    private static readonly string[] ElevatedCommandFiles = { "dism", "pnputil", "powercfg", "vssadmin" };

    /// <summary>Throws when the catalog breaks a machine-checkable rule.</summary>
    public static void ThrowIfInvalid(IReadOnlyList<VectorDefinition> catalog)
    {
        // Validation runs in full first, so the exception carries every problem at once rather
        // than only the first.
        IReadOnlyList<string> problems = Validate(catalog);
        if (problems.Count > 0)
        {
            // One header line, then each problem on its own line, joined with the platform
            // newline.
            throw new InvalidOperationException("The AutoBeast catalog is invalid:" + Environment.NewLine + string.Join(Environment.NewLine, problems));
        }
    }

    /// <summary>
    /// Same behaviour as ThrowIfInvalid under a second name.
    /// </summary>
    public static void AssertValid(IReadOnlyList<VectorDefinition> catalog) => ThrowIfInvalid(catalog);

    /// <summary>Every rule breach, one readable line each.</summary>
    public static IReadOnlyList<string> Validate(IReadOnlyList<VectorDefinition> catalog)
    {
        List<string> problems = new();
        // Case-insensitive, so "a.b" and "A.B" collide as duplicates.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (VectorDefinition v in catalog)
        {
            // A blank id skips every other check for that vector, ValidateOne included, because
            // every other message is prefixed with the id.
            if (string.IsNullOrWhiteSpace(v.Id))
            {
                problems.Add("A vector has an empty id.");
                continue;
            }

            // Add returns false on a repeat, so the first occurrence is shape-checked and each
            // later one is reported only as a duplicate.
            if (!ids.Add(v.Id))
            {
                problems.Add($"{v.Id}: the id is used twice (ids are case-insensitive).");
            }
            else if (!IdShape.IsMatch(v.Id))
            {
                problems.Add($"{v.Id}: the id must be dotted lower-case ASCII words (hyphens allowed), e.g. appx.store-cache.");
            }

            // Runs even for duplicate or badly shaped ids, so one vector can contribute several
            // lines.
            ValidateOne(v, problems);
        }

        // An empty list means the catalog passed; an empty catalog yields an empty list.
        return problems;
    }

    /// <summary>
    /// Appends to the shared list and never throws for a rule breach. It returns early only when
    /// Detector is null, because the remaining checks walk the detector tree.
    /// </summary>
    private static void ValidateOne(VectorDefinition v, List<string> problems)
    {
        // Prefixes every message with the vector id so each line names its vector.
        void Bad(string what) => problems.Add($"{v.Id}: {what}");

        // A value gets at most one message: blank wins over non-ASCII, where non-ASCII means any
        // char code above 127.
        void Require(string what, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                Bad($"{what} is empty.");
            }
            else if (value.Any(c => c > 127))
            {
                Bad($"{what} contains non-ASCII characters.");
            }
        }

        Require("Name", v.Name);
        Require("Description", v.Description);
        Require("Undo", v.Undo);
        Require("Consent", v.Consent);
        // Skipped when Consent is blank so Require's message is not doubled; the prefix is
        // compared ordinally, so case matters.
        if (!string.IsNullOrWhiteSpace(v.Consent) && !v.Consent.StartsWith("After this", StringComparison.Ordinal))
        {
            Bad("Consent must start with 'After this'.");
        }

        // Bounds are inclusive: 0 and 100 pass, 101 fails.
        if (v.BaseConfidence is < 0 or > 100)
        {
            Bad($"base confidence {v.BaseConfidence} is outside 0-100.");
        }

        // min 0 / max 0 passes; min 10 / max 5 fails, and so does any negative min.
        if (v.TypicalMinBytes < 0 || v.TypicalMaxBytes < v.TypicalMinBytes)
        {
            Bad($"typical sizes are inconsistent (min {v.TypicalMinBytes}, max {v.TypicalMaxBytes}).");
        }

        // Returning here also skips the remediator, detector and path checks for this vector.
        if (v.Detector is null)
        {
            Bad("Detector is null.");
            return;
        }

        // IsAutomatic is read separately from Mode; the mode switch below and the automatic gates
        // further down are checked independently.
        bool automatic = v.IsAutomatic;
        // Modes other than the three handled cases get no mode check here.
        switch (v.Mode)
        {
            // An automatic vector needs a remediator, a minimum aggressiveness, and a remediation
            // kind other than Guided or Informational.
            case BloatMode.Auto:
                if (v.Remediator is null)
                {
                    Bad("an automatic vector needs a remediator.");
                }

                if (v.MinAggressiveness is null)
                {
                    Bad("an automatic vector needs a minimum aggressiveness (null means manual).");
                }

                if (v.Remediation is BloatRemediation.Guided or BloatRemediation.Informational)
                {
                    Bad("an automatic vector cannot use the guided/informational remediation kind.");
                }

                break;

            // Guided and Informational share one set of rules: a guide, no remediator, a null
            // minimum aggressiveness, and a matching remediation kind.
            case BloatMode.Guided:
            case BloatMode.Informational:
                if (v.Guide is null)
                {
                    Bad("a guided/informational vector needs a guide.");
                }

                if (v.Remediator is not null)
                {
                    Bad("a guided/informational vector cannot have a remediator.");
                }

                if (v.MinAggressiveness is not null)
                {
                    Bad("a guided/informational vector is never part of an automatic plan (minimum aggressiveness must be null).");
                }

                if (v.Remediation is not (BloatRemediation.Guided or BloatRemediation.Informational))
                {
                    Bad("a guided/informational vector must use the guided or informational remediation kind.");
                }

                break;
        }

        // Only guided or informational vectors may show a typical size when nothing was measured,
        // and that size is TypicalMinBytes, so it must be above zero.
        if (v.SurfaceWhenUnmeasured)
        {
            if (v.Mode == BloatMode.Auto)
            {
                Bad("SurfaceWhenUnmeasured is for guided/informational vectors only (an automatic step is never planned from a typical size).");
            }

            if (v.TypicalMinBytes <= 0)
            {
                Bad("SurfaceWhenUnmeasured needs a positive TypicalMinBytes (that is the size shown).");
            }
        }

        // Checked whenever a guide is present, whatever the mode.
        if (v.Guide is { } guide)
        {
            if (string.IsNullOrWhiteSpace(guide.Summary) || guide.Steps is not { Length: > 0 })
            {
                Bad("the guide needs a summary and at least one step.");
            }

            // Joins steps, commands, summary and warning into one sequence, with empty values in
            // place of nulls. The loop stops after the first non-ASCII line, so a guide adds at
            // most one such message.
            foreach (string line in (guide.Steps ?? Array.Empty<string>()).Concat(guide.Commands ?? Array.Empty<string>()).Append(guide.Summary ?? string.Empty).Append(guide.Warning ?? string.Empty))
            {
                if (line.Any(c => c > 127))
                {
                    Bad("the guide contains non-ASCII characters.");
                    break;
                }
            }
        }

        // These gates apply only when IsAutomatic is true.
        if (automatic)
        {
            // Any step marked not reversible must use RestorePointMode.Fresh.
            if (!v.Reversible && v.RestorePoint != RestorePointMode.Fresh)
            {
                Bad("an irreversible automatic step must be gated by a fresh restore point (RestorePoint == Fresh).");
            }

            // High tier requires Aggressive, and Medium tier requires Balanced or Aggressive. Safe
            // and Low tiers are not restricted here.
            if (v.Tier == RiskTier.High && v.MinAggressiveness != SafetyTier.Aggressive)
            {
                Bad("a high-tier step is aggressive only.");
            }

            if (v.Tier == RiskTier.Medium && v.MinAggressiveness == SafetyTier.Conservative)
            {
                Bad("a medium-tier step is never conservative (balanced or aggressive).");
            }

            if (v.Sources.Length == 0)
            {
                Bad("no sources are cited (automatic vectors need at least one).");
            }

            // The pattern binds before &&, so this reads: the kind is Api, Service, Command or
            // Cleanmgr, and Tool is blank.
            if (v.Remediation is BloatRemediation.Api or BloatRemediation.Service or BloatRemediation.Command or BloatRemediation.Cleanmgr && string.IsNullOrWhiteSpace(v.Tool))
            {
                Bad($"the {v.Remediation} remediation kind must show its tool verbatim (Tool is empty).");
            }

            // A protected location needs a remediator for which IsProtectedCapable holds; a null,
            // quarantine or registry remediator fails.
            if (v.ProtectedLocation && !IsProtectedCapable(v.Remediator))
            {
                Bad("a protected location is never touched by hand: it needs cleanmgr, a DISM/pnputil-backed probe remediator (ComponentStore, DriverStore, ReservedStorage, WindowsOld) or a DISM/pnputil command, never quarantine.");
            }
        }

        // Runs for every mode; a null remediator passes this switch without checks.
        switch (v.Remediator)
        {
            case null:
                break;

            case QuarantineRemediator q:
                // Permanent deletion is limited to tiers Safe and Low; any higher tier must keep
                // quarantined items.
                if (q.AllowPermanentDelete && v.Tier is not (RiskTier.Safe or RiskTier.Low))
                {
                    Bad("AllowPermanentDelete is only allowed at tier Safe or Low.");
                }

                if (v.Remediation is not (BloatRemediation.Quarantine or BloatRemediation.Service))
                {
                    Bad("a quarantine remediator must use the quarantine (or service) remediation kind.");
                }

                // The Service kind is accepted for quarantine only when StopService names a
                // service.
                if (q.StopService is null && v.Remediation == BloatRemediation.Service)
                {
                    Bad("the service remediation kind needs a service to stop.");
                }

                // Searches the whole detector tree, composites included; a single path spec or
                // probe detector anywhere is enough.
                if (!PathSpecs(v.Detector).Any() && !ProbeKinds(v.Detector).Any())
                {
                    Bad("a quarantine remediator needs a paths (or probe) detector to re-enumerate.");
                }

                break;

            case CleanerRuleRemediator cr:
                if (!KnownCleanerRuleIds.Contains(cr.RuleId))
                {
                    Bad($"cleaner rule '{cr.RuleId}' is not a known Cleaner rule.");
                }

                if (v.Remediation != BloatRemediation.CleanerRule)
                {
                    Bad("a cleaner-rule remediator must use the cleanerRule remediation kind.");
                }

                // Only the top-level detector is tested, so a matching CleanerRuleDetector nested
                // inside a composite does not satisfy this; ids compare ignoring case.
                if (v.Detector is not CleanerRuleDetector d || !string.Equals(d.RuleId, cr.RuleId, StringComparison.OrdinalIgnoreCase))
                {
                    Bad($"the cleaner-rule remediator '{cr.RuleId}' must pair with a cleaner rule detector of the same id.");
                }

                break;

            case CommandRemediator command:
                if (v.Remediation != BloatRemediation.Command)
                {
                    Bad("a command remediator must use the command remediation kind.");
                }

                // Needs a non-blank file name and a non-empty array of exit codes that count as
                // success.
                if (string.IsNullOrWhiteSpace(command.FileName) || command.SuccessExitCodes is not { Length: > 0 })
                {
                    Bad("a command remediator needs a file name and success exit codes.");
                }

                // For example, FileName "pnputil.exe" with RequiresElevation false is reported.
                if (IsElevatedCommand(command.FileName) && !v.RequiresElevation)
                {
                    Bad($"the command '{command.FileName}' needs administrator rights (RequiresElevation).");
                }

                break;

            case CleanmgrRemediator cm:
                if (v.Remediation != BloatRemediation.Cleanmgr)
                {
                    Bad("a cleanmgr remediator must use the cleanmgr remediation kind.");
                }

                // Fails for a null or empty array; only a non-empty array has its individual
                // handlers checked.
                if (cm.HandlerKeys is not { Length: > 0 })
                {
                    Bad("a cleanmgr remediator needs at least one handler key.");
                }
                else
                {
                    foreach (string handler in cm.HandlerKeys)
                    {
                        // "DownloadsFolder" is compared exactly, while "ESD" is matched anywhere
                        // in the key, ignoring case.
                        if (handler == "DownloadsFolder" || handler.Contains("ESD", StringComparison.OrdinalIgnoreCase))
                        {
                            Bad($"the cleanmgr handler '{handler}' is never used (user files / reset media).");
                        }
                    }
                }

                // Every cleanmgr remediator needs elevation, regardless of its handlers.
                if (!v.RequiresElevation)
                {
                    Bad("cleanmgr handlers need administrator rights (RequiresElevation).");
                }

                break;

            case ProbeRemediator pr:
                // The probe kind must appear on at least one probe detector anywhere in the tree;
                // no remediation kind is required for this remediator.
                if (!ProbeKinds(v.Detector).Contains(pr.Kind))
                {
                    Bad($"the {pr.Kind} remediator is not paired with a {pr.Kind} detector.");
                }

                break;

            case RegistryRemediator rr:
                if (v.Remediation != BloatRemediation.Registry)
                {
                    Bad("a registry remediator must use the registry remediation kind.");
                }

                // Null or empty writes are reported, and the break skips the per-key checks;
                // writes is bound only when the list has items.
                if (rr.Writes is not { Count: > 0 } writes)
                {
                    Bad("a registry remediator needs at least one write.");
                    break;
                }

                foreach (RegistryWrite write in writes)
                {
                    // The hive and its backslash are required, so "HKLM" alone or a long hive name
                    // such as HKEY_LOCAL_MACHINE\... is rejected.
                    if (!write.Key.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase)
                        && !write.Key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
                    {
                        Bad($"registry key {write.Key} must start with HKCU\\ or HKLM\\.");
                    }
                }

                // One HKLM write anywhere in the list is enough to require elevation.
                if (writes.Any(w => w.Key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)) && !v.RequiresElevation)
                {
                    Bad("HKLM writes need administrator rights (RequiresElevation).");
                }

                break;

            default:
                // Any RemediatorSpec subtype not handled above is reported by its runtime type
                // name.
                Bad($"unknown remediator kind {v.Remediator.GetType().Name}.");
                break;
        }

        // Detector checks: rule ids, template safety.
        List<string> ruleIds = Detectors(v.Detector).OfType<CleanerRuleDetector>().Select(d => d.RuleId).ToList();
        // Every CleanerRuleDetector in the tree is checked, so an unknown id shared by the
        // remediator and its detector is reported twice.
        foreach (string ruleId in ruleIds)
        {
            if (!KnownCleanerRuleIds.Contains(ruleId))
            {
                Bad($"cleaner rule '{ruleId}' is not a known Cleaner rule.");
            }
        }

        // Only the first rule id is named, even when the tree holds several.
        if (automatic && ruleIds.Count > 0 && v.Remediator is not CleanerRuleRemediator)
        {
            Bad($"the cleaner rule detector '{ruleIds[0]}' must pair with a cleaner-rule remediator of the same id.");
        }

        // When set, the id must be known and, if any rule detectors exist, must match one of them
        // ignoring case; with no rule detectors only the known-id check applies.
        if (v.CleanerRuleId is not null)
        {
            if (!KnownCleanerRuleIds.Contains(v.CleanerRuleId))
            {
                Bad($"CleanerRuleId '{v.CleanerRuleId}' is not a known Cleaner rule.");
            }

            if (ruleIds.Count > 0 && !ruleIds.Contains(v.CleanerRuleId, StringComparer.OrdinalIgnoreCase))
            {
                Bad("CleanerRuleId disagrees with the cleaner rule detector.");
            }
        }

        // A null remediator passes this check; only a remediator of another kind fails.
        if (v.Remediation == BloatRemediation.CleanerRule && v.Remediator is not null and not CleanerRuleRemediator)
        {
            Bad("the cleanerRule remediation kind needs a cleaner-rule remediator.");
        }

        // Detectors yields the composite itself as well as its parts, so every node gets a
        // structural check.
        foreach (DetectorSpec spec in Detectors(v.Detector))
        {
            switch (spec)
            {
                case PathsDetector paths:
                    if (paths.Paths.Count == 0)
                    {
                        Bad("a paths detector needs at least one path.");
                    }

                    break;

                case CleanerRuleDetector rule:
                    if (string.IsNullOrWhiteSpace(rule.RuleId))
                    {
                        Bad("a cleaner rule detector needs a rule id.");
                    }

                    break;

                case ProbeDetector probe:
                    // Tests Mode, not IsAutomatic, because an attribution-only probe reports no
                    // bytes for an Auto vector to act on.
                    if (AttributionOnly.Contains(probe.Kind) && v.Mode == BloatMode.Auto)
                    {
                        Bad($"{probe.Kind} is attribution-only (it reports no bytes) and cannot detect an automatic vector.");
                    }

                    if (ArgumentRequired.Contains(probe.Kind) && string.IsNullOrWhiteSpace(probe.Argument))
                    {
                        Bad($"the {probe.Kind} probe needs an argument.");
                    }

                    // Slow probe kinds may not be marked Quick.
                    if (SlowProbeKinds.Contains(probe.Kind) && v.Quick)
                    {
                        Bad($"the {probe.Kind} probe is slow and requires Quick == false.");
                    }

                    // Every probe kind used by a detector must have an implementation registered
                    // in ProbeRegistry.
                    if (ProbeRegistry.For(probe.Kind) is null)
                    {
                        Bad($"no probe is implemented for {probe.Kind}.");
                    }

                    break;

                case CommandDetector command:
                    if (string.IsNullOrWhiteSpace(command.FileName))
                    {
                        Bad("a command detector needs a file name.");
                    }

                    // Zero and negative timeouts are rejected.
                    if (command.TimeoutSeconds <= 0)
                    {
                        Bad("a command detector needs a positive timeout.");
                    }

                    try
                    {
                        // Compiles the pattern during validation. A bad or null pattern throws an
                        // ArgumentException subtype, which the catch below turns into a problem
                        // line instead of stopping the run.
                        string[] groups = new Regex(command.ParseRegex).GetGroupNames();
                        // At least one of the named groups bytes, mb or gb must exist; for
                        // example, (?<mb>\d+) passes, while an unnamed (\d+) does not.
                        if (!groups.Contains("bytes") && !groups.Contains("mb") && !groups.Contains("gb"))
                        {
                            Bad("the command detector regex needs a named group bytes, mb or gb.");
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        Bad($"the command detector regex does not compile: {ex.Message}");
                    }

                    break;

                case CompositeDetector composite:
                    // Only emptiness is checked here; nested parts already get their own checks
                    // through Detectors.
                    if (composite.Parts.Count == 0)
                    {
                        Bad("a composite detector needs at least one part.");
                    }

                    break;

                default:
                    Bad($"unknown detector kind {spec.GetType().Name}.");
                    break;
            }
        }

        // Computed once because every path template below is tested against the protected trees
        // when quarantine is the remediator.
        bool quarantine = v.Remediator is QuarantineRemediator;
        foreach (PathSpec path in PathSpecs(v.Detector))
        {
            // A null template is treated as empty, and a blank one skips the remaining checks for
            // that path.
            string template = path.Template ?? string.Empty;
            if (string.IsNullOrWhiteSpace(template))
            {
                Bad("an empty path template.");
                continue;
            }

            if (template.Any(c => c > 127))
            {
                Bad($"path template {template} contains non-ASCII characters.");
            }

            // A leading double backslash or double slash marks a UNC path. The else-if makes sure
            // such a template gets only that message, not also the forward-slash one.
            if (template.StartsWith(@"\\", StringComparison.Ordinal) || template.StartsWith("//", StringComparison.Ordinal))
            {
                Bad($"path template {template} is a UNC path.");
            }
            else if (template.Contains('/'))
            {
                Bad($"path template {template} is not a local Windows path.");
            }

            // Must begin with % or a drive letter, colon and backslash; "C:\Temp" passes, "C:Temp"
            // and "C:" fail.
            if (!template.StartsWith('%') && !(template.Length > 2 && char.IsLetter(template[0]) && template[1] == ':' && template[2] == '\\'))
            {
                Bad($"path template {template} must start with a %VARIABLE% or a drive.");
            }

            // "%TEMP%\x" has two signs and passes; "%TEMP\x" has one and fails, as does any "%%".
            if (template.Contains("%%", StringComparison.Ordinal) || template.Count(c => c == '%') % 2 != 0)
            {
                Bad($"path template {template} has unbalanced % signs.");
            }

            // Every variable in the template is checked, not only the leading one, ignoring case,
            // so "%temp%" is accepted.
            foreach (Match m in VariableRegex.Matches(template))
            {
                if (!AllowedTemplateVariables.Contains(m.Groups[1].Value))
                {
                    Bad($"path template {template} uses the variable %{m.Groups[1].Value}% which is not allowed.");
                }
            }

            // "log" passes; ".log" or "LOG" fails; one message per template, however many entries
            // are bad.
            if (path.Extensions is { } extensions && extensions.Any(e => e.StartsWith('.') || e != e.ToLowerInvariant()))
            {
                Bad($"extensions for {template} must be lower case without the dot.");
            }

            // Zero is allowed for both filters; only negatives fail.
            if (path.MinAgeDays < 0 || path.MinSizeBytes < 0)
            {
                Bad($"negative age or size filter for {template}.");
            }

            // Quarantine may not move anything from a protected tree; the message names the tree
            // that ProtectedTree matched.
            if (quarantine)
            {
                string? protectedTree = ProtectedTree(template);
                if (protectedTree is not null)
                {
                    Bad($"path template {template} points into the protected tree {protectedTree} but the remediator is quarantine.");
                }
            }

            // Only the leading variable is examined: an automatic step without elevation may not
            // start with %WINDIR%, %SYSTEMROOT% or %PROGRAMDATA%.
            if (automatic && !v.RequiresElevation && (StartsWithVar(template, "WINDIR") || StartsWithVar(template, "SYSTEMROOT") || StartsWithVar(template, "PROGRAMDATA")))
            {
                Bad($"path template {template} is under %WINDIR%/%PROGRAMDATA% and needs administrator rights (RequiresElevation).");
            }
        }
    }

    /// <summary>
    /// True for cleanmgr, cleaner-rule remediators, probe remediators whose kind is in
    /// ProtectedCapableProbeKinds, and commands whose base name is dism or pnputil; false for null
    /// and all other remediators.
    /// </summary>
    private static bool IsProtectedCapable(RemediatorSpec? r) =>
        r is CleanmgrRemediator ||
        (r is ProbeRemediator probe && ProtectedCapableProbeKinds.Contains(probe.Kind)) ||
        (r is CommandRemediator command && IsDismOrPnputil(command.FileName)) ||
        r is CleanerRuleRemediator;

    private static bool IsDismOrPnputil(string fileName)
    {
        // A null file name becomes empty, which matches neither name and so returns false.
        string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        return name.Equals("dism", StringComparison.OrdinalIgnoreCase) || name.Equals("pnputil", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsElevatedCommand(string fileName)
    {
        // Directory and extension are removed before comparing, so "tools\VSSADMIN.EXE" matches
        // "vssadmin".
        string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        return ElevatedCommandFiles.Any(f => name.Equals(f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The closing percent sign is part of the prefix, so "%WINDIRX%\..." does not count as WINDIR.
    /// </summary>
    private static bool StartsWithVar(string template, string variable) => template.StartsWith($"%{variable}%", StringComparison.OrdinalIgnoreCase);

    /// <summary>Which protected tree a template points into, null when it does not.</summary>
    public static string? ProtectedTree(string template)
    {
        // Tests run in a fixed order and the first match wins;
        // "%WINDIR%\System32\DriverStore\FileRepository" returns System32\DriverStore because that
        // test comes before the broader System32 one. Every substring test ignores case.
        bool Contains(string part) => template.Contains(part, StringComparison.OrdinalIgnoreCase);

        if (Contains(@"\WinSxS"))
        {
            return @"WinSxS";
        }

        if (Contains(@"\System32\DriverStore"))
        {
            return @"System32\DriverStore";
        }

        // Needs \System32\ inside the template or \System32 at its end, so "\System32Tools" does
        // not match. Any exception substring exempts the template, for example
        // ...\System32\winevt\Logs\x, and the later tests then decide.
        if ((Contains(@"\System32\") || template.EndsWith(@"\System32", StringComparison.OrdinalIgnoreCase))
            && !System32Exceptions.Any(Contains))
        {
            return @"System32";
        }

        // Matches the literal Windows path and also templates written with %WINDIR% or
        // %SYSTEMROOT%.
        if (Contains(@"\Windows\Installer") || Contains(@"%WINDIR%\Installer") || Contains(@"%SYSTEMROOT%\Installer"))
        {
            return @"Windows\Installer";
        }

        if (Contains(@"\Package Cache"))
        {
            return @"Package Cache";
        }

        if (Contains(@"\AppRepository"))
        {
            return @"AppRepository";
        }

        if (PackagesStateRegex.IsMatch(template))
        {
            return @"Packages\*\LocalState|RoamingState|Settings";
        }

        if (Contains(@"\Saved Games"))
        {
            return @"Saved Games";
        }

        if (Contains(@"\My Games"))
        {
            return @"My Games";
        }

        // Null means no listed tree matched.
        return null;
    }

    /// <summary>Every detector in the tree, outermost first.</summary>
    public static IEnumerable<DetectorSpec> Detectors(DetectorSpec spec)
    {
        // Lazy, depth-first and pre-order: the node itself comes first, then each part's own
        // subtree in order; a composite is yielded along with its parts.
        yield return spec;
        if (spec is CompositeDetector composite)
        {
            foreach (DetectorSpec part in composite.Parts)
            {
                foreach (DetectorSpec inner in Detectors(part))
                {
                    yield return inner;
                }
            }
        }
    }

    /// <summary>Every path template in the tree.</summary>
    public static IEnumerable<PathSpec> PathSpecs(DetectorSpec spec) => Detectors(spec).OfType<PathsDetector>().SelectMany(p => p.Paths);

    /// <summary>Every probe kind in the tree.</summary>
    public static IEnumerable<ProbeKind> ProbeKinds(DetectorSpec spec) => Detectors(spec).OfType<ProbeDetector>().Select(p => p.Kind);
}
