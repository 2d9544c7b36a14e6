namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>Answers "which fixed drives are here and how much do they hold".</summary>
public interface IDriveProbe
{
    /// <summary>Every fixed, ready drive — the set the rules roam and the preview projects onto.</summary>
    IReadOnlyList<DriveSpace> GetDrives();
}

/// <summary>One fixed drive: its root (<c>C:\</c>), free and total bytes.</summary>
public sealed record DriveSpace(string Root, long FreeBytes, long TotalBytes);
