namespace CydeLix.App.Update;

/// <summary>Outcome of one apply run: whether it succeeded, the error text and whether the
/// old state was put back.</summary>
internal sealed record ApplyResult(bool Success, string? Error, bool RolledBack);
