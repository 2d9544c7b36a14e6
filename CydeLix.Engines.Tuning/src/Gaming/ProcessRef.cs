using Microsoft.Win32;
using CydeLix.Engines.Tuning.Common;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>One running process, by the name and the start time the pid is only good with.</summary>
public sealed record ProcessRef(int Pid, string Name, DateTime? StartedUtc, ProcessPriority Priority);
