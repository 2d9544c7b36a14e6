using System.ComponentModel;
using System.Diagnostics;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Receive and send rates per network adapter. MIB_IF_ROW2 (GetIfTable2) reports lifetime byte
/// counters, so each read is differenced against the previous one.
/// </summary>
internal sealed class NetworkSampler
{
    private readonly record struct Counters(ulong In, ulong Out);
    private readonly record struct Adapter(ulong Luid, string Name, bool IsUp, Counters Bytes);

    private Dictionary<ulong, Counters> _previous = new();
    private long _previousTicks;

    /// <summary>Takes the baseline, so the next read reports rates instead of zeros.</summary>
    public void Prime()
    {
        _previous = Read().ToDictionary(a => a.Luid, a => a.Bytes);
        _previousTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>Rates since the previous read; an adapter seen for the first time reports zero.</summary>
    public IReadOnlyList<NetStats> Sample()
    {
        var adapters = Read();
        var now = Stopwatch.GetTimestamp();
        var elapsed = _previousTicks == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_previousTicks, now);
        var stats = new List<NetStats>(adapters.Count);
        foreach (var a in adapters)
        {
            double rx = 0, tx = 0;
            if (_previous.TryGetValue(a.Luid, out var before))
            {
                // A counter that went backwards (adapter reset) wraps to a negative delta, which
                // Rate reads as 0.
                rx = CpuMath.Rate(unchecked((long)(a.Bytes.In - before.In)), elapsed);
                tx = CpuMath.Rate(unchecked((long)(a.Bytes.Out - before.Out)), elapsed);
            }
            stats.Add(new NetStats { Name = a.Name, RxBytesPerSec = rx, TxBytesPerSec = tx, IsUp = a.IsUp });
        }
        _previous = adapters.ToDictionary(a => a.Luid, a => a.Bytes);
        _previousTicks = now;
        return stats;
    }

    private static unsafe List<Adapter> Read()
    {
        var status = NativeMethods.GetIfTable2(out var table);
        if (status != NativeMethods.ERROR_SUCCESS) throw new Win32Exception((int)status);
        try
        {
            var count = *(uint*)table;
            var rows = (NativeMethods.MIB_IF_ROW2*)((byte*)table + 8);
            var adapters = new List<Adapter>();
            for (var i = 0; i < count; i++)
            {
                var row = &rows[i];
                // Physical adapters only: filter drivers, virtual switches and loopback carry the
                // same bytes again and would count them twice.
                var hardware = (row->InterfaceAndOperStatusFlags & 0x1) != 0;
                var filter = (row->InterfaceAndOperStatusFlags & 0x2) != 0;
                if (!hardware || filter || row->Type == NativeMethods.IF_TYPE_SOFTWARE_LOOPBACK) continue;
                adapters.Add(new Adapter(row->InterfaceLuid, new string(row->Alias),
                    row->OperStatus == NativeMethods.IfOperStatusUp, new Counters(row->InOctets, row->OutOctets)));
            }
            return adapters;
        }
        finally
        {
            NativeMethods.FreeMibTable(table);
        }
    }
}
