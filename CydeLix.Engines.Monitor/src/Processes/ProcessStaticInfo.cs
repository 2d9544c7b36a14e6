/*
 * Per-process path, description, company, user, elevation and access-denied record.
 */
namespace CydeLix.Engines.Monitor.Processes;

internal sealed record ProcessStaticInfo(string? Path, string? Description, string? Company, string? User, bool? IsElevated, bool AccessDenied);
