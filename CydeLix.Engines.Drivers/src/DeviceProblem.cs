using System.Management;
using Microsoft.Win32;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Positional record, so equality compares Title, Cause and Fix by value.
/// </summary>
public sealed record DeviceProblem(string Title, string Cause, string Fix)
{
    /// <summary>The problem of a device that reports none: empty texts, equal by value to any other empty one.</summary>
    public static readonly DeviceProblem None = new("", "", "");
}
