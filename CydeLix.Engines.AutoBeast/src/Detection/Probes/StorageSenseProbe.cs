/*
 * Reads Storage Sense settings from the registry to decide whether to suggest turning it on. A
 * group-policy value of 0 blocks the suggestion. The per-user value "01" equal to 1 means it is
 * already on. An unset value on build 22000 or later is treated as the Windows 11 default.
 * Otherwise the probe returns a single zero-byte finding whose evidence and State describe the
 * previous value.
 */
using System.Threading.Tasks;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

internal sealed class StorageSenseProbe : ProbeBase
{
    public const string PolicyKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";
    public const string GroupPolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\StorageSense";
    public const string DisabledByPolicyReason = "Storage Sense is disabled by policy";
    public const int Windows11Build = 22000;

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Only an explicit 0 blocks. Other values fall through to the per-user check.
        var groupPolicy = ProbeHelpers.RegInt(ctx, GroupPolicyKey, "AllowStorageSenseGlobal");
        if (groupPolicy == 0)
        {
            return Task.FromResult(DetectionResult.BlockedBy(DisabledByPolicyReason));
        }

        // The raw value is kept so that "not set" (null) can be told apart from "set to something
        // other than 1".
        var policy = ctx.Probe.RegistryRead(PolicyKey, "01");
        var policyValue = ProbeHelpers.ToInt(policy);
        if (policyValue == 1)
        {
            return Task.FromResult(DetectionResult.Nothing with { Detail = "Storage Sense is on." });
        }

        // Only an unset value gets the Windows 11 default. An explicit 0 on Windows 11 is still
        // reported as off.
        if (policy is null && ctx.Probe.OsBuild >= Windows11Build)
        {
            return Task.FromResult(DetectionResult.Nothing with
            {
                Detail = "Storage Sense uses the Windows 11 default (on; runs when disk space is low)."
            });
        }

        var detail = policy is null
            ? "Storage Sense is not configured (the Windows 10 default is off). Turning it on lets Windows clear temporary files on a schedule."
            : "Storage Sense is off. Turning it on lets Windows clear temporary files on a schedule.";
        // Bytes is 0 because enabling Storage Sense frees nothing at detection time. State
        // "previous" keeps the prior integer, for example "0". It is empty when the value is unset
        // or not an integer.
        return Task.FromResult(new DetectionResult
        {
            Bytes = 0,
            Count = 1,
            Detail = detail,
            Evidence = new[]
            {
                new BloatEvidence(PolicyKey, 0, null, null,
                    policy is null
                        ? "value 01 is not set (Windows 10 default: off)"
                        : "value 01 = " + ((ProbeHelpers.ToInt(policy)?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? policy.ToString())),
            },
            State = new System.Collections.Generic.Dictionary<string, string> { ["previous"] = (ProbeHelpers.ToInt(policy)?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "" },
            Drive = ProbeHelpers.SystemDrive(ctx),
        });
    }
}
