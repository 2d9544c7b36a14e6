namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// A drive, once resolved from however the user said it — "C:", "c", "my boot drive",
/// or a system alias. Letter wins over Role if both are present; Raw is the fallback
/// when neither is set.
/// </summary>
public sealed record DriveRef(string? Letter, string? Role, string Raw)
{
    /// <summary>
    /// A letter gets a colon appended, so "C" prints as "C:"; Raw shows only when Letter and Role
    /// are both null.
    /// </summary>
    public override string ToString() => Letter is not null ? $"{Letter}:" : (Role ?? Raw);
}
