namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Expands environment-variable placeholders (<c>%SystemRoot%</c>, <c>%ProgramData%</c>,
/// <c>%USERPROFILE%</c>, <c>%APPDATA%</c>, <c>%LOCALAPPDATA%</c>) inside rule paths into concrete
/// roots to match against — a single variable can expand to several roots.
/// </summary>
public interface IEnvironmentResolver
{
    /// <summary>
    /// The expanded roots of a placeholder. An empty list means the placeholder has nothing to
    /// expand to.
    /// </summary>
    IReadOnlyList<string> Resolve(string variable);
}
