/*
 * Flags a name as an updater if it contains "update" or "upgrade", ignoring case; null gives
 * false.
 */
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Skills
{
    internal static class UpdaterNames
    {
        public static bool IsUpdater(string name) =>
            Regex.IsMatch(name ?? "", "update|updater|upgrade", RegexOptions.IgnoreCase);
    }
}
