using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Startup.Abstractions;
using Microsoft.Win32;

namespace CydeLix.Engines.Startup.Startup;

/// <summary>
/// Autostart entries: the Run keys (this user; every user, 64- and 32-bit) and the Startup
/// folders (this user; every user). An entry is switched off the way Windows' own Startup page
/// does it, through its <c>StartupApproved</c> value, so the entry itself is never deleted.
/// The registry is read and written through <paramref name="registry"/>.
/// </summary>
internal sealed class StartupEngine(AppServices services, IRegistry registry)
{
    public const string RunKind = "run", FolderKind = "folder";
    /// <summary>The journal action: Target is the item id, PreviousValue the old approval bytes (hex, null = none).</summary>
    public const string ApprovalAction = "startup.approval";
    internal const string IgnoreRefusal = "Skipped: it is on your ignore list.";

    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    private static readonly (StartupScope Scope, RegistryView View)[] RunKeys =
    [
        (StartupScope.User, RegistryView.Registry64),
        (StartupScope.Machine, RegistryView.Registry64),
        (StartupScope.Machine, RegistryView.Registry32),
    ];

    public IReadOnlyList<StartupItem> List()
    {
        var costs = SignInCosts();
        var items = new List<StartupItem>();
        foreach (var (scope, view) in RunKeys)
            Read($"{scope} Run key ({view})", () => ReadRunKey(scope, view, costs, items));
        foreach (var scope in new[] { StartupScope.User, StartupScope.Machine })
            Read($"{scope} Startup folder", () => ReadFolder(scope, costs, items));
        // Ignored entries never appear; protected ones appear without a toggle.
        return items.Where(i => !services.Ignore.IsIgnoredItem("startup", i.Id)).ToList();
    }

    private static void Read(string what, Action read)
    {
        // One unreadable source (a locked key, a missing folder) must not hide the others.
        try { read(); }
        catch (Exception ex) { Log.Debug($"Startup entries from the {what} could not be read: {ex.Message}"); }
    }

    private void ReadRunKey(StartupScope scope, RegistryView view, Dictionary<string, (long Cpu, long Disk)> costs, List<StartupItem> items)
    {
        var probe = new StartupItemId(RunKind, scope, view, "");
        foreach (var name in registry.GetValueNames(Hive(scope), RunPath, View(scope, view)))
        {
            // The unnamed default value is not an autostart entry.
            if (name.Length == 0 || registry.GetValue(Hive(scope), RunPath, View(scope, view), name) is not string command) continue;
            var id = probe with { Key = name };
            items.Add(Build(id, name, command, StartupLocation.Run, IsApproved(Approval(id)), costs));
        }
    }

    private void ReadFolder(StartupScope scope, Dictionary<string, (long Cpu, long Disk)> costs, List<StartupItem> items)
    {
        var folder = StartupFolder(scope);
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        var probe = new StartupItemId(FolderKind, scope, RegistryView.Registry64, "");
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            var command = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutCommand(file) ?? file : file;
            var id = probe with { Key = fileName };
            items.Add(Build(id, Path.GetFileNameWithoutExtension(file), command, StartupLocation.StartupFolder, IsApproved(Approval(id)), costs));
        }
    }

    private StartupItem Build(StartupItemId id, string name, string command, StartupLocation location, bool enabled,
        Dictionary<string, (long Cpu, long Disk)> costs)
    {
        var path = CommandLine.ExecutablePath(command);
        long? cpu = null, disk = null;
        if (path is not null && costs.TryGetValue(path, out var cost)) (cpu, disk) = (cost.Cpu, cost.Disk);
        var (impact, score) = StartupAdvice.Impact(cpu, disk);
        var (suggestion, essential) = StartupAdvice.For(name, path);
        var text = id.ToString();
        return new StartupItem
        {
            Id = text,
            Name = name,
            Command = command,
            Path = path,
            Location = location,
            Scope = id.Scope,
            Enabled = enabled,
            Publisher = CommandLine.Publisher(path),
            Impact = impact,
            ImpactScore = score,
            CpuTimeMs = cpu,
            DiskBytes = disk,
            Suggestion = suggestion,
            CanToggle = !essential && !services.Ignore.IsProtectedItem("startup", text),
        };
    }

    // ---------------- toggle ----------------

    public async Task<ChangeResult> SetEnabledAsync(SetEnabledRequest req, CancellationToken ct)
    {
        if (!StartupItemId.TryParse(req.Id, out var id) || id.Kind is not (RunKind or FolderKind) || id.Key.Length == 0)
            throw RpcException.InvalidParams("That is not a startup entry id.");
        if (services.Ignore.IsProtectedItem("startup", req.Id))
        {
            services.Audit.Append("startup.setEnabled", id.Key, AuditOutcome.Skipped, null, IgnoreRefusal);
            throw RpcException.InvalidParams(IgnoreRefusal);
        }
        if (id.Scope == StartupScope.Machine) Platform.RequireElevation("Changing a startup entry for every user");
        else Platform.RequireSameUser("Changing your startup entries");

        var (name, command) = Find(id) ?? throw RpcException.NotFound("Startup entry " + id.Key);
        if (!req.Enabled && StartupAdvice.For(name, CommandLine.ExecutablePath(command)).Essential)
            throw RpcException.Unsupported(name + " is security software and stays on at startup.");

        var previous = Approval(id);
        if (IsApproved(previous) == req.Enabled) return new ChangeResult(false, null);
        registry.SetValue(Hive(id.Scope), ApprovedKey(id), View(id.Scope, RegistryView.Registry64), id.Key, ApprovalValue(req.Enabled, DateTime.UtcNow), RegistryValueKind.Binary);

        var verb = req.Enabled ? "Enabled" : "Disabled";
        services.Audit.Append("startup.setEnabled", name, AuditOutcome.Success, null, verb + " at startup");
        var undoId = await StartupModule.JournalAsync(services, UndoKind.Startup, $"{verb} {name} at startup",
            [new UndoStep("startup", ApprovalAction, req.Id, previous is null ? null : Convert.ToHexString(previous))]).ConfigureAwait(false);
        return new ChangeResult(true, undoId);
    }

    /// <summary>Puts the approval value back as it was, or removes it when there was none.</summary>
    public void Revert(UndoStep step)
    {
        if (!StartupItemId.TryParse(step.Target, out var id)) throw new InvalidOperationException("The journal entry names no startup entry.");
        var (hive, path, view) = (Hive(id.Scope), ApprovedKey(id), View(id.Scope, RegistryView.Registry64));
        if (step.PreviousValue is null) registry.DeleteValue(hive, path, view, id.Key);
        else registry.SetValue(hive, path, view, id.Key, Convert.FromHexString(step.PreviousValue), RegistryValueKind.Binary);
    }

    /// <summary>The entry's name and command, or null when it no longer exists.</summary>
    private (string Name, string Command)? Find(StartupItemId id)
    {
        if (id.Kind == RunKind)
            return registry.GetValue(Hive(id.Scope), RunPath, View(id.Scope, id.View), id.Key) is string command ? (id.Key, command) : null;
        var file = Path.Combine(StartupFolder(id.Scope), id.Key);
        // The key is a bare file name; anything that climbs out of the folder is not an entry.
        if (Path.GetFileName(id.Key) != id.Key || !File.Exists(file)) return null;
        return (Path.GetFileNameWithoutExtension(file), file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutCommand(file) ?? file : file);
    }

    // ---------------- StartupApproved ----------------

    /// <summary>
    /// Where Windows keeps the on/off state of an entry: Run for the 64-bit (and the user's) Run
    /// key, Run32 for the 32-bit one, StartupFolder for the folders; under HKCU or HKLM by scope.
    /// </summary>
    internal static string ApprovedKey(StartupItemId id) =>
        ApprovedRoot + @"\" + (id.Kind == FolderKind ? "StartupFolder" : id.Scope == StartupScope.Machine && id.View == RegistryView.Registry32 ? "Run32" : "Run");

    /// <summary>
    /// The approval value's first byte is even (02, 06) for on and odd (03, 07) for off; no value
    /// at all means on.
    /// </summary>
    internal static bool IsApproved(byte[]? value) => value is not { Length: > 0 } || (value[0] & 1) == 0;

    /// <summary>12 bytes: the state, three zero bytes, then the FILETIME when it was switched off.</summary>
    internal static byte[] ApprovalValue(bool enabled, DateTime utc)
    {
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(4), utc.ToFileTimeUtc());
        return value;
    }

    /// <summary>The entry's approval value, read from the 64-bit view; null when there is none.</summary>
    private byte[]? Approval(StartupItemId id) =>
        registry.GetValue(Hive(id.Scope), ApprovedKey(id), View(id.Scope, RegistryView.Registry64), id.Key) as byte[];

    private static RegistryHive Hive(StartupScope scope) => scope == StartupScope.User ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;

    /// <summary>HKCU is one view for everyone; HKLM is opened in the entry's 32- or 64-bit view.</summary>
    private static RegistryView View(StartupScope scope, RegistryView view) => scope == StartupScope.User ? RegistryView.Default : view;

    private static string StartupFolder(StartupScope scope) =>
        Environment.GetFolderPath(scope == StartupScope.User ? Environment.SpecialFolder.Startup : Environment.SpecialFolder.CommonStartup);

    /// <summary>A shortcut's target and arguments, read through the Windows Script Host shell object.</summary>
    private static string? ShortcutCommand(string lnk)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type is null) return null;
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(type);
            dynamic link = ((dynamic)shell!).CreateShortcut(lnk);
            string target = link.TargetPath, args = link.Arguments;
            if (string.IsNullOrEmpty(target)) return null;
            return string.IsNullOrEmpty(args) ? $"\"{target}\"" : $"\"{target}\" {args}";
        }
        catch { return null; }
        finally { if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
    }

    // ---------------- impact ----------------

    /// <summary>
    /// CPU time and disk bytes, so far, of the programs that started with this sign-in, by image
    /// path: the processes that began within three minutes of the session's first Explorer (of
    /// boot, when there is none). Several instances of one program add up.
    /// </summary>
    private static Dictionary<string, (long Cpu, long Disk)> SignInCosts()
    {
        var costs = new Dictionary<string, (long Cpu, long Disk)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var session = Process.GetCurrentProcess().SessionId;
            DateTime? firstExplorer = null;
            foreach (var explorer in Process.GetProcessesByName("explorer"))
                using (explorer)
                    try
                    {
                        if (explorer.SessionId == session && (firstExplorer is null || explorer.StartTime < firstExplorer))
                            firstExplorer = explorer.StartTime;
                    }
                    catch { }
            var signIn = firstExplorer ?? DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
            var until = signIn.AddMinutes(3);
            foreach (var p in Process.GetProcesses())
                using (p)
                    try
                    {
                        if (p.SessionId != session || p.StartTime < signIn || p.StartTime > until) continue;
                        var path = p.MainModule?.FileName;
                        if (path is null) continue;
                        long disk = GetProcessIoCounters(p.Handle, out var io) ? (long)(io.ReadTransferCount + io.WriteTransferCount) : 0;
                        costs.TryGetValue(path, out var sum);
                        costs[path] = (sum.Cpu + (long)p.TotalProcessorTime.TotalMilliseconds, sum.Disk + disk);
                    }
                    catch { /* protected or exited processes are not counted */ }
        }
        catch (Exception ex) { Log.Debug("Start-up costs could not be measured: " + ex.Message); }
        return costs;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);
}
