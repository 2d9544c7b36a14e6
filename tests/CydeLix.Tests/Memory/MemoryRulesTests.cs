/*
 * These tests feed hand-built inputs to the memory engine's static rules and parsers and check
 * exact outputs. Binary tables are written little-endian at the offset constants the parsers
 * expose. The round-trip tests pass each encoder's output back to its decoder, and one test reads
 * a native struct's layout by reflection.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.InteropServices;
using CydeLix.Engines.Memory;

namespace CydeLix.Tests.Memory;

/// <summary>
/// The rules and parsers the jobs rest on whose Windows call only runs on Windows: the health
/// score, the leak fit, the process and pool tag tables, bug check codes, and the page file,
/// crash dump and undo encodings.
/// </summary>
public class MemoryRulesTests
{
    private const long GB = 1L << 30;

    [Fact]
    public void Health_is_100_when_nothing_is_wrong_and_each_check_costs_by_severity()
    {
        // With half the memory available, commit at half its limit and a page file present, the
        // score is 100 with no checks.
        var healthy = new HealthInput { TotalBytes = 16 * GB, AvailableBytes = 8 * GB, CommitBytes = 10 * GB, CommitLimitBytes = 20 * GB, HasPageFile = true };
        Assert.Equal((100, 0), (HealthEvaluator.Evaluate(healthy).Score, HealthEvaluator.Evaluate(healthy).Checks.Count));

        // Commit at 19 of 20 GB costs 25 as a Bad check. No page file costs 10, a kernel dump with
        // no page file on the system drive costs 10, and one leak suspect costs 2. That leaves 53,
        // with the checks in this order.
        var (score, checks) = HealthEvaluator.Evaluate(healthy with
        {
            CommitBytes = 19 * GB, HasPageFile = false, DumpType = CrashDumpType.Kernel, SystemDriveHasPageFile = false,
            ProcessLeakSuspects = ["leaky.exe"],
        });
        Assert.Equal(["commit-high", "no-pagefile", "crashdump-no-pagefile", "process-leak-suspect"], checks.Select(c => c.Id));
        Assert.Equal(CheckSeverity.Bad, checks[0].Severity);
        Assert.Equal(100 - 25 - 10 - 10 - 2, score);
    }

    /// <summary>
    /// Seven samples one minute apart, growing 2 MB each, count as a leak. A flat series has no
    /// slope, and a jagged one fits its line too poorly. The same growth at half-minute spacing
    /// spans only 3 minutes, short of five.
    /// </summary>
    [Theory]
    [InlineData(new double[] { 100, 102, 104, 106, 108, 110, 112 }, 1.0, true)]
    [InlineData(new double[] { 100, 100, 100, 100, 100, 100, 100 }, 1.0, false)]
    [InlineData(new double[] { 100, 130, 90, 140, 80, 150, 100 }, 1.0, false)]
    [InlineData(new double[] { 100, 102, 104, 106, 108, 110, 112 }, 0.5, false)]
    public void A_process_is_a_leak_suspect_only_after_steady_growth_over_five_minutes(double[] megabytes, double minutesApart, bool leak)
    {
        // A 10-second interval over a 60-minute window fills exactly 360 slots.
        var series = new SampleSeries(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(60), 360);
        var start = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        for (var i = 0; i < megabytes.Length; i++)
            series.Add(start.AddMinutes(i * minutesApart), megabytes[i] * 1024 * 1024);
        var (slope, r2) = series.Regress();
        Assert.Equal(leak, LeakRules.IsProcessLeak(series.Count, series.SpanMinutes, slope, r2));
    }

    [Fact]
    public unsafe void The_process_table_is_read_from_its_entry_chain()
    {
        var buf = new byte[1024];
        fixed (byte* p = buf)
        {
            // The address the buffer is pinned at, so name pointers can be written as absolute
            // addresses inside it.
            var at0 = (long)p;
            void Entry(int at, uint next, long pid, string name, int nameAt, long privateBytes, uint handles, bool nameInside = true)
            {
                var e = buf.AsSpan(at);
                BinaryPrimitives.WriteUInt32LittleEndian(e, next);
                // The stored name length is in bytes of UTF-16, two per character.
                BinaryPrimitives.WriteUInt16LittleEndian(e[ProcessTable.OffNameLen..], (ushort)(name.Length * 2));
                BinaryPrimitives.WriteInt64LittleEndian(e[ProcessTable.OffNamePtr..], nameInside ? at0 + nameAt : 0x10);
                BinaryPrimitives.WriteInt64LittleEndian(e[ProcessTable.OffPid..], pid);
                BinaryPrimitives.WriteInt64LittleEndian(e[ProcessTable.OffPrivate..], privateBytes);
                BinaryPrimitives.WriteUInt32LittleEndian(e[ProcessTable.OffHandles..], handles);
                System.Text.Encoding.Unicode.GetBytes(name).CopyTo(buf, nameAt);
            }
            // The first entry's next offset of 300 leads to the second, whose 0 ends the chain.
            Entry(0, 300, 1234, "app.exe", 900, 5 * GB, 77);
            // The second entry's name pointer, 0x10, lies outside the buffer, and its row comes
            // back with an empty name.
            Entry(300, 0, 88, "ghost.exe", 950, 1, 2, nameInside: false);

            var rows = ProcessTable.Parse(p, buf.Length);
            Assert.Equal([(1234, "app.exe", 5 * GB, 77), (88, "", 1L, 2)], rows.Select(r => (r.Pid, r.ImageName, r.PrivateBytes, r.Handles)));
        }
    }

    [Fact]
    public void The_pool_tag_table_is_read_up_to_the_end_of_the_buffer()
    {
        // The buffer holds the header, one full entry and 10 spare bytes. The header claims 2
        // entries, but parsing stops at the end of the buffer.
        var buf = new byte[PoolEngine.FirstEntry + PoolEngine.EntrySize + 10];
        BinaryPrimitives.WriteUInt32LittleEndian(buf, 2);
        var e = buf.AsSpan(PoolEngine.FirstEntry);
        "File"u8.CopyTo(e);
        // Counts sit at these offsets: paged allocs 4, paged frees 8, paged bytes 16, non-paged
        // allocs 24, non-paged frees 28, non-paged bytes 32.
        BinaryPrimitives.WriteUInt32LittleEndian(e[4..], 10);
        BinaryPrimitives.WriteUInt32LittleEndian(e[8..], 4);
        BinaryPrimitives.WriteInt64LittleEndian(e[16..], 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(e[24..], 3);
        BinaryPrimitives.WriteUInt32LittleEndian(e[28..], 1);
        BinaryPrimitives.WriteInt64LittleEndian(e[32..], 8192);

        var row = Assert.Single(PoolEngine.ParseTags(buf));
        Assert.Equal(("File", 4096L, 8192L, 10L, 4L, 3L, 1L),
            (PoolTags.Text(row.Tag), row.PagedUsed, row.NonPagedUsed, row.PagedAllocs, row.PagedFrees, row.NonPagedAllocs, row.NonPagedFrees));
    }

    /// <summary>
    /// The first hex number is the code, and any values in parentheses are its parameters. 0x1A is
    /// named and memory-related, 0x9F is named but not memory-related, and 0x1234 has no name.
    /// </summary>
    [Theory]
    [InlineData("The bugcheck was: 0x0000001a (0x0000000000041790, 0xffffe0000001, 0x0, 0x1).", 0x1Au, 4, "MEMORY_MANAGEMENT", true)]
    [InlineData("0x0000009f", 0x9Fu, 0, "DRIVER_POWER_STATE_FAILURE", false)]
    [InlineData("0x1234", 0x1234u, 0, null, false)]
    public void Bug_checks_are_parsed_from_event_text_and_named(string text, uint code, int parameters, string? name, bool memory)
    {
        var parsed = BugCheckNames.Parse(text)!.Value;
        Assert.Equal((code, parameters, name, memory),
            (parsed.Code, parsed.Parameters.Length, BugCheckNames.NameOf(parsed.Code), BugCheckNames.IsMemoryRelated(parsed.Code)));
    }

    /// <summary>
    /// Text with no hex number, or with one too large for 32 bits, gives no result.
    /// </summary>
    [Theory]
    [InlineData("no code here")]
    [InlineData("0x1FFFFFFFF")]
    public void Text_without_a_bug_check_code_parses_to_nothing(string text) => Assert.Null(BugCheckNames.Parse(text));

    [Fact]
    public void Paging_files_round_trip_through_the_registry_format()
    {
        // A lower-case drive is upper-cased, and sizes "0 0" mean system-managed. Explicit sizes
        // mean custom with the second number as maximum, and a malformed line is skipped.
        var parsed = PagingFiles.Parse([@"c:\pagefile.sys 0 0", @"D:\pagefile.sys 1024 4096", "garbage"]);
        Assert.False(parsed.Automatic);
        Assert.Equal([("C:", PageFileMode.SystemManaged, (int?)null), ("D:", PageFileMode.Custom, 4096)],
            parsed.Entries.Select(e => (e.Drive, e.Mode, e.MaximumMb)));
        // Formatting writes the parsed entries back in the same registry form, with the drive
        // upper-cased.
        Assert.Equal([@"C:\pagefile.sys 0 0", @"D:\pagefile.sys 1024 4096"], PagingFiles.Format(false, parsed.Entries));
        // Formatting with automatic set yields lines that parse back as Automatic.
        Assert.True(PagingFiles.Parse(PagingFiles.Format(true, parsed.Entries)).Automatic);
    }

    [Theory]
    [InlineData(CrashDumpType.None)]
    [InlineData(CrashDumpType.Complete)]
    [InlineData(CrashDumpType.Active)]
    [InlineData(CrashDumpType.Kernel)]
    [InlineData(CrashDumpType.Small)]
    [InlineData(CrashDumpType.Automatic)]
    public void Crash_dump_types_round_trip_through_the_registry_values(CrashDumpType type)
    {
        // Each dump type maps to a pair of registry values that maps back to the same type.
        var (enabled, filter) = CrashDump.ToRegistry(type);
        Assert.Equal(type, CrashDump.FromRegistry(enabled, filter));
    }

    /// <summary>
    /// A stored value is "kind:value", with multi-string values held as a JSON array. Null and
    /// unparsable JSON both decode to null.
    /// </summary>
    [Theory]
    [InlineData("dword:7", "dword", "7")]
    [InlineData("multi:[\"C:\\\\pagefile.sys 0 0\",\"?:\\\\pagefile.sys\"]", "multi", "C:\\pagefile.sys 0 0|?:\\pagefile.sys")]
    [InlineData(null, null, null)]
    [InlineData("multi:{broken", null, null)]
    public void Undo_values_decode_to_what_the_handler_writes_back(string? stored, string? kind, string? value)
    {
        var decoded = RegistryUndo.Decode(stored);
        Assert.Equal(kind, decoded?.Kind);
        // Multi-string values are joined with "|" so they can be compared as one string.
        Assert.Equal(value, decoded?.Value switch { string[] lines => string.Join("|", lines), { } v => v.ToString(), null => null });
    }

    [Fact]
    public void Undo_encodings_round_trip_and_identities_keep_names_with_separators()
    {
        // A dword of 0 decodes to a boxed int 0, not to null.
        Assert.Equal(("dword", (object)0), RegistryUndo.Decode(RegistryUndo.EncodeDword(0)));
        Assert.Null(RegistryUndo.EncodeMulti(null));
        Assert.Equal(("CrashControl", "FilterPages"), RegistryUndo.SplitTarget(RegistryUndo.Target("CrashControl", "FilterPages")));
        // An identity whose name holds the "|" separator still splits into the whole name and the
        // number.
        Assert.Equal(("app|x", 132000L), MemoryUndo.ParseIdentity(MemoryUndo.Identity("app|x", 132000)));
        // A bare name with no number parses with 0.
        Assert.Equal(("bare.exe", 0L), MemoryUndo.ParseIdentity("bare.exe"));
    }

    /// <summary>
    /// bcdedit may give truncatememory in hex or decimal. Output without the line gives null.
    /// </summary>
    [Theory]
    [InlineData("truncatememory          0x100000000", 4294967296L)]
    [InlineData("description  Windows\ntruncatememory 1073741824", 1073741824L)]
    [InlineData("description  Windows", null)]
    public void The_boot_memory_limit_is_read_from_bcdedit_output(string output, long? bytes)
        => Assert.Equal(bytes, HardwareProvider.ParseTruncateMemory(output));

    /// <summary>
    /// Only a JSON object whose values are booleans is read. A string value or a top-level array
    /// gives null, and a missing ApplicationPreLaunch stays null.
    /// </summary>
    [Theory]
    [InlineData("{\"MemoryCompression\":true,\"PageCombining\":false}", true)]
    [InlineData("{\"MemoryCompression\":\"yes\"}", false)]
    [InlineData("[{\"MemoryCompression\":true}]", false)]
    public void Memory_agent_state_is_read_from_the_powershell_survey(string json, bool available)
    {
        var info = MmAgentMath.FromJson(json, new SysMainInfo(SysMainStatus.Running));
        Assert.Equal(available, info is not null);
        if (available) Assert.Equal((true, false, (bool?)null), (info!.MemoryCompression, info.PageCombining, info.ApplicationPreLaunch));
    }

    /// <summary>
    /// With default guard settings, 2048 MB standby and 256 MB free triggers a purge. 1024 MB free,
    /// or only 512 MB standby, does not. Shifting by 20 turns MB into bytes.
    /// </summary>
    [Theory]
    [InlineData(2048, 256, true)]
    [InlineData(2048, 1024, false)]
    [InlineData(512, 256, false)]
    public void The_standby_guard_purges_only_when_standby_is_big_and_free_is_low(long standbyMb, long freeMb, bool purge)
        => Assert.Equal(purge, SettingsMath.ShouldPurge(standbyMb << 20, freeMb << 20, new StandbyGuardSettings()));

    [Fact]
    public void The_privilege_request_has_windows_token_privileges_layout()
    {
        // The nested struct is not public, so reflection reads its layout. A 4-byte count is
        // followed by an 8-byte LUID at offset 4 and 4-byte attributes at 12, 16 bytes in all, as
        // Windows expects for one privilege.
        var type = typeof(Native).GetNestedType("TOKEN_PRIVILEGES", BindingFlags.NonPublic)!;
        Assert.Equal((16, 4, 12), (Marshal.SizeOf(type),
            (int)Marshal.OffsetOf(type, "Luid"),
            (int)Marshal.OffsetOf(type, "Attributes")));
    }
}
