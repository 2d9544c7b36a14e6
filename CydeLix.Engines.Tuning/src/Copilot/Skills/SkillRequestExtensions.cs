/*
 * Gives skills a short way to read the ask's normalized text.
 */
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

internal static class SkillRequestExtensions
{
    public static string Normalized(this SkillRequest req) => req.Ask.Normalized;
}
