/*
 * Holds the services shared by a process that hosts the agent. Paths, router, jobs, settings and
 * audit log are fixed at construction. The ignore list, quarantine vault, undo journal, restore
 * points and shutdown token can be assigned later, and the last three nullable ones stay null
 * until a host sets them. If the process was elevated as a different user and the launcher's SID
 * is known, the launching user's ignore list is opened. Otherwise ignore.json under the data root
 * is used.
 */
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;

namespace CydeLix.Core;

/// <summary>Dependency set for a process hosting the agent.</summary>
public sealed class AppServices
{
    public AppServices(
        AppPaths paths,
        RpcRouter router,
        JobManager jobs,
        SettingsStore settings,
        AuditLog audit)
    {
        Paths = paths;
        Router = router;
        Jobs = jobs;
        Settings = settings;
        Audit = audit;
        Ignore = Platform.IsCrossUserElevation && Platform.LaunchedBySid is { } launchedBy
            ? LaunchingUserIgnore.Open(launchedBy)
            : new IgnoreList(Path.Combine(paths.Root, "ignore.json"));
    }

    public AppPaths Paths {
        get;}

    public RpcRouter Router {
        get;}

    public JobManager Jobs {
        get;}

    public SettingsStore Settings {
        get;}
    
    public AuditLog Audit {
        get;}

    public IIgnoreList Ignore 
    { 
        get; 
        set; }

    public IQuarantineVault? Quarantine 
    {
        get; 
        set; }

    public IUndoJournal? Undo 
    { 
        get; 
        set; }

    public IRestorePointService? RestorePoints 
    { 
        get; 
        set; }

    /// <summary>Test fixture: a temp root, one in-process RpcRouter.</summary>
    public static AppServices CreateForTests(string? root = null, IEventSink? sink = null)
    {
        // Without a root, each call gets a fresh GUID-named temp folder, so test runs do not share
        // data.
        var dir = root ?? Path.Combine(Path.GetTempPath(), "CydeLixTests", Guid.NewGuid().ToString("N"));
        var paths = new AppPaths(dir);
        var router = new RpcRouter(sink ?? new RecordingEventSink());
        return new AppServices(
            paths,
            router,
            new JobManager(router),
            new SettingsStore(paths.SettingsFile),
            new AuditLog(paths.AuditFile));
    }

    public CancellationToken Shutdown {
        get; 
        set; } = CancellationToken.None;
}
