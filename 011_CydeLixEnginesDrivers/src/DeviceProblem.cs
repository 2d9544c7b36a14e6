using System.Management;
using Microsoft.Win32;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Positional record, so equality compares Title, Cause and Fix by value.
/// </summary>
public sealed record DeviceProblem(string Title, string Cause, string Fix);
