
namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// One health check the engine already ran: storage, temps, a service, updates.
/// </summary>
public sealed record FactSystemCheck(string Id = "", string Severity = "info", string Title = "", string Detail = "", string? View = null);

/// <summary>A recent stop-code.</summary>
public sealed record FactBugCheck(DateTime Utc = default, string Code = "", string? Name = null, bool MemoryRelated = false, bool DriverRelated = false)
{
    /// <summary>
    /// With no name the label is the bare code, otherwise the name with the code in parentheses.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? Code : Name + " (" + Code + ")";
}
