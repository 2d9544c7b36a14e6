using System.Collections.Generic;

namespace CydeLix.App.Update;

/// <summary>
/// The record of a half-done swap: the version, where the backup and the staging folder are,
/// the owning process (ProcessStartTicks guards against PID reuse) and every item moved.
/// HadOld separates a replaced item (put back) from one the update adds.
/// </summary>
internal sealed record SwapJournal(
    string Version,
    string BackupDir,
    string StagingDir,
    int Pid,
    long ProcessStartTicks,
    List<JournalItem> Items);

/// <summary>
/// An item with HadOld false has no backup to put back.
/// </summary>
internal sealed record JournalItem(string Name, bool IsDirectory, bool HadOld);
