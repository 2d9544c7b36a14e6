/*
 * Holds scan totals that worker threads add to and a poller reads. Each counter goes through
 * Interlocked, so 64-bit reads and adds stay whole even on 32-bit runtimes, but the five are read
 * separately and need not match one moment.
 */
namespace CydeLix.Engines.Storage.Enumeration;

/// <summary>Thread-safe counters updated by the scan workers and read by the UI poller.</summary>
internal sealed class ScanCounters
{
    private long _files, _dirs, _bytes, _errors, _ignored;
    /// <summary>
    /// volatile lets the poller see a worker's latest path without a lock; the last writer wins.
    /// </summary>
    private volatile string _currentPath = "";

    public long Files => Interlocked.Read(ref _files);
    public long Dirs => Interlocked.Read(ref _dirs);
    public long Bytes => Interlocked.Read(ref _bytes);
    public long Errors => Interlocked.Read(ref _errors);
    public long Ignored => Interlocked.Read(ref _ignored);
    public string CurrentPath { get => _currentPath; set => _currentPath = value; }

    public void AddFiles(long n) => Interlocked.Add(ref _files, n);
    public void AddDirs(long n) => Interlocked.Add(ref _dirs, n);
    public void AddBytes(long n) => Interlocked.Add(ref _bytes, n);
    public void AddErrors(long n) => Interlocked.Add(ref _errors, n);
    public void AddIgnored(long n) => Interlocked.Add(ref _ignored, n);
}
