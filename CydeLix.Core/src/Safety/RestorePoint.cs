namespace CydeLix.Core.Safety;

/// <summary>A System Restore point.</summary>
public sealed record RestorePoint(
    int      Sequence,
    string   Description,
    DateTime CreatedUtc,
    string   Type);
