/*
 * Carries one process's identity and memory counters as an immutable value.
 */
namespace CydeLix.Engines.Memory;

/// <summary>
/// Pid plus CreateFileTime keys the image-path cache, so reused pids stay apart.
/// </summary>
internal readonly record struct ProcRow(int Pid, string ImageName, long CreateFileTime, long PrivateBytes,
    long WorkingSetBytes, long PrivateWorkingSetBytes, long PeakWorkingSetBytes, int Handles, int Threads);
