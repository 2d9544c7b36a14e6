namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// A process, once resolved from a chat fragment.
/// </summary>
public sealed record ProcessRef(string Name, string Raw, string Via);
