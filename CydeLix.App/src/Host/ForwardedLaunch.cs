namespace CydeLix.App.Host;

/// <summary>
/// What a second launch forwards to the running instance instead of opening a
/// second window: its arguments, elevation state, integrity RID, process id
/// and executable path.
/// </summary>
internal sealed record ForwardedLaunch(string[] Args, bool ClientElevated, int IntegrityRid,
    uint ProcessId, string? ImagePath);
