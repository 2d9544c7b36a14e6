/*
 * Memory settings are held as nullable flags, so null leaves a setting unset, next to
 * availability, reason and SysMain data.
 */
namespace CydeLix.Engines.Tuning.Copilot
{
    public sealed record FactMemoryAgent(bool Available = false, string Reason = null, bool? MemoryCompression = null, bool? PageCombining = null, bool? ApplicationLaunchPrefetching = null, bool? ApplicationPreLaunch = null, FactSysMain SysMain = null);
}
