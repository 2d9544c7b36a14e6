using System;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>A fact: the app's own update state.</summary>
public sealed record FactUpdateStatus(
    string? Current = null,
    string? Latest = null,
    string? State = null,
    bool? AutoInstall = null,
    DateTime? LastCheckedUtc = null,
    string? Error = null)
{
    // `Is` ignores case.
    private bool Is(string s) => string.Equals(State, s, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// State is matched against fixed names ignoring case, so "UpToDate" and "uptodate" both count;
    /// a null or unrecognised State makes every one of these false, which IsUnknown then treats as
    /// unknown only while LastCheckedUtc is null.
    /// </summary>
    public bool IsDisabled      => Is("disabled");
    public bool IsUpToDate      => Is("upToDate");
    public bool IsChecking      => Is("checking");
    public bool IsError         => Is("error");

    /// <summary>A newer release exists: it is downloading, ready or installing.</summary>
    public bool IsAvailable     => Is("downloading") || Is("ready") || Is("installing");

    /// <summary>The release is ready to install.</summary>
    public bool IsReady         => Is("ready");

    /// <summary>No known state, and no check has run — genuinely nothing to say.</summary>
    public bool IsUnknown       => !IsDisabled && !IsUpToDate && !IsAvailable && !IsChecking &&
                                   !IsError && LastCheckedUtc is null;
}
