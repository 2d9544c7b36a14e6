namespace CydeLix.App.Update;

/// <summary>
/// Everything the apply needs beyond the arithmetic: the filesystem. Injectable,
/// because moving directories around in a test is precisely the thing to avoid.
/// </summary>
internal interface IApplyFileSystem
{
    /// <summary>
    /// Moves a file or directory; the flag tells which, since the two kinds move by different
    /// calls.
    /// </summary>
    void Move(string from, string to, bool isDirectory);
    void Delete(string path);
    /// <summary>
    /// Lets the apply check a path before moving or deleting it instead of relying on a throw.
    /// </summary>
    bool Exists(string path);

    /// <summary>
    /// The version of the <b>exe at this exact path</b> - read off the
    /// file, never off the process, because two builds can share a tag and
    /// modern builds do not carry one in the semver.
    /// </summary>
    string ExeVersion(string exePath);
}

/// <summary>What one swap ended as.</summary>
internal enum SwapOutcome
{
    Installed,
    Refused,
    /// <summary>
    /// The swap failed, but whatever was taken down was put back.
    /// </summary>
    FailedRestored,
    /// <summary>
    /// The swap failed and what was taken down could not be put back.
    /// </summary>
    FailedNotRestored
}

/// <summary>How a started apply ended.</summary>
internal enum ApplyStartOutcome
{
    /// <summary>Installed and relaunched; the caller now closes.</summary>
    Started,
    /// <summary>The user chose not to, or there was nothing to do.</summary>
    Declined,
    /// <summary>Nothing was taken down, or everything was put back.</summary>
    Failed
}
