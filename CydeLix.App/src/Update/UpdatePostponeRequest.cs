namespace CydeLix.App.Update;

/// <summary>
/// One entry in UpdateMemoryData.Rejected. Sha256 is stored lower-cased by UpdateMemory.Reject.
/// </summary>
internal sealed class RejectedBuild
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime Utc { get; set; }
}

/// <summary>
/// A postpone from the web UI: how many minutes to wait before reminding again.
/// </summary>
internal sealed record UpdatePostponeRequest(int Minutes = 240);
