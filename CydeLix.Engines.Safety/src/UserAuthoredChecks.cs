using CydeLix.Core.Ignore;
using Microsoft.Win32;

namespace CydeLix.Engines.Safety;

/// <summary>One row for the Protect screen's Guide: a folder the cleaner could find and that currently has bytes.</summary>
/// <remarks>
/// Informational only. It never feeds a scan, a deletion, or a protection on its own: the
/// user acts on a row by switching it into the protection list, which applies whatever
/// protection mode is active at that moment.
/// </remarks>
public sealed record GuideFolder
{
    /// <summary>Stable identifier within one guide run, unique in its set.</summary>
    public string Id { get; init; } = "";

    /// <summary>Display name (game, program, or publisher), not a path.</summary>
    public string Label { get; init; } = "";

    /// <summary>Full path of the installed folder.</summary>
    public string Path { get; init; } = "";

    /// <summary>Which discovery source found it.</summary>
    public GuideFolderKind Kind { get; init; }

    /// <summary>Measured byte size of the folder. <see langword="null"/> only if the size could not be read at all.</summary>
    public long? Bytes { get; init; }

    /// <summary>
    /// The mode this row would default to if switched in with the mode selector left alone.
    /// </summary>
    public IgnoreMode? SuggestedMode { get; init; }

    /// <summary>A rationale that is free of wording claiming the folder has to be kept.</summary>
    public string Reason { get; init; } = "";
}

/// <summary>One installed application the Guide can point the user at.</summary>
public sealed record GuideApp
{
    /// <summary>Stable identifier within one guide run, unique in its set.</summary>
    public string Id { get; init; } = "";

    /// <summary>Display name as the application itself presents it.</summary>
    public string Name { get; init; } = "";

    /// <summary>Publisher. May be empty.</summary>
    public string Publisher { get; init; } = "";

    /// <summary>Which kind of set the row came from, so the UI can label and group it.</summary>
    public GuideAppCategory Category { get; init; }

    /// <summary>Install folder, when the source reports one. <see langword="null"/> otherwise.</summary>
    public string? InstallFolder { get; init; }

    /// <summary>Launch executable, when known.</summary>
    public string? Exe { get; init; }

    /// <summary>Reported size in bytes, when the source reports one.</summary>
    public long? SizeBytes { get; init; }

    /// <summary>Preselect mode.</summary>
    public IgnoreMode? SuggestedMode { get; init; }

    /// <summary>A rationale that is free of wording claiming the entry has to be kept.</summary>
    public string Reason { get; init; } = "";
}
