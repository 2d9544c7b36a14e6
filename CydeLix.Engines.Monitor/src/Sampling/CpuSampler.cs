using System.Text.RegularExpressions;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;
using Microsoft.Win32;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Whole-CPU and per-core busy %, from the processor times the kernel keeps per logical
/// processor. Each read is compared with the one before it.
/// </summary>
internal sealed class CpuSampler
{
    /// <summary>A processor group holds at most 64 logical processors; the table covers the current group.</summary>
    private const int MaxProcessors = 64;

    private CoreTimes[]? _previous;

    public CpuSampler()
    {
        // The brand string and the rated clock are read once; they do not change while running.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            Name = Regex.Replace((key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "", @"\s+", " ");
            BaseMhz = key?.GetValue("~MHz") is int mhz && mhz > 0 ? mhz : 0;
        }
        catch (Exception ex)
        {
            Log.Debug("CPU name unavailable: " + ex.Message);
        }
        if (Name.Length == 0) Name = "CPU";
    }

    public string Name { get; } = "";

    /// <summary>Rated clock in MHz; 0 when unknown.</summary>
    public int BaseMhz { get; }

    /// <summary>Takes the baseline the next <see cref="Sample"/> is measured against.</summary>
    public void Prime() => _previous = Read();

    /// <summary>Busy % since the previous read; null on the first read, which only sets the baseline.</summary>
    public (double Total, double[] PerCore)? Sample()
    {
        var current = Read();
        var previous = _previous;
        _previous = current;
        return previous is null ? null : CpuMath.Percentages(previous, current);
    }

    private static unsafe CoreTimes[] Read()
    {
        var table = new NativeMethods.SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION[MaxProcessors];
        int status, returned;
        fixed (NativeMethods.SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION* p = table)
        {
            status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessorPerformanceInformation,
                (IntPtr)p, table.Length * sizeof(NativeMethods.SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION), out returned);
        }
        if (status < 0) throw new InvalidOperationException($"Processor times unavailable (NTSTATUS 0x{status:X8}).");

        var count = returned / sizeof(NativeMethods.SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION);
        var cores = new CoreTimes[count];
        for (var i = 0; i < count; i++)
            cores[i] = new CoreTimes(table[i].IdleTime, table[i].KernelTime, table[i].UserTime);
        return cores;
    }
}
