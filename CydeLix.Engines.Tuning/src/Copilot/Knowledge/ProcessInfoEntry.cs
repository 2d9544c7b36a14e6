namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>A Windows process in plain language.</summary>
/// <param name="Name">Executable name as it appears in Task Manager.</param>
/// <param name="What">One line describing what the process does.</param>
/// <param name="Protected">True for Windows processes that must never be ended.</param>
/// <param name="Advice">What to tell the user about it.</param>
public sealed record ProcessInfoEntry(string Name, string What, bool Protected, string? Advice = null);
