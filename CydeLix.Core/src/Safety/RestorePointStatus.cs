/*
 * Restore point flags, last creation time in UTC and an optional reason.
 */
namespace CydeLix.Core.Safety;

public sealed record RestorePointStatus(bool Enabled, bool IsElevated, bool CanCreate, DateTime? LastCreatedUtc, string? Reason);
