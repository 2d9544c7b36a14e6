namespace CydeLix.App.Update;

/// <summary>
/// What the process that starts after an update needs from the one that asked for it: the
/// arguments it was started with, whether its window was showing (<c>"visible"</c>) or it sat in
/// the tray (<c>"hidden"</c>), and the SID of the user who launched it.
/// </summary>
internal sealed record RelaunchPayload(string[] Args, string Strategy, string? Sid);
