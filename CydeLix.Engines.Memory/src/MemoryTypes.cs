namespace CydeLix.Engines.Memory;

/// <summary>Zustand des Standby-Wächters: aktiv, Anzahl Bereinigungen und Zeitpunkt der letzten (UTC).</summary>
public sealed record StandbyGuardStatus(bool Enabled, int Purges, DateTime? LastPurgeUtc);
 
/// <summary>Systemereignis: Zeit, Anbieter, ID, Schweregrad und Zusammenfassung.</summary>
public sealed record SystemEvent(DateTime Utc, string Provider, int Id, EventLevel Level, string Summary);
 
/// <summary>Einfache Prognose: Steigung und optional Minuten bis zum Commit-Limit.</summary>
public sealed record CommitForecast(double SlopeBytesPerMin, double? MinutesToLimit = null);
 
/// <summary>
/// Status of the prefetch service; StartType stays null whenever the start type was not read
/// alongside the status.
/// </summary>
public sealed record SysMainInfo(SysMainStatus Status, string? StartType = null);
 
/// <summary>
/// MemoryAgent-Zustand.
/// </summary>
public sealed record MemoryAgentInfo
{
    /// <summary>Ob der MemoryAgent verfügbar ist.</summary>
    public bool Available { get; init; }
    /// <summary>Nicht-leer ⇒ eingeschränkt; sagt warum.</summary>
    public string? Reason { get; init; }

    /// <summary>Speicherkomprimierung.</summary>
    public bool? MemoryCompression { get; init; }
    /// <summary>Seitenkombination.</summary>
    public bool? PageCombining { get; init; }
    /// <summary>Prefetching beim Anwendungsstart.</summary>
    public bool? ApplicationLaunchPrefetching { get; init; }
    /// <summary>Vorabstart von Anwendungen.</summary>
    public bool? ApplicationPreLaunch { get; init; }

    /// <summary>
    /// Defaults to Unknown so that SysMain is never null, even when an initializer leaves it unset
    /// or the agent is unavailable; the nullable bool settings likewise stay null when unread.
    /// </summary>
    public SysMainInfo SysMain { get; init; } = new(SysMainStatus.Unknown);
}

/// <summary>Erfolg/Meldung einer Änderungsfunktion.</summary>
public sealed record SystemChangeResult(bool Ok, string Message, string? UndoId = null, bool? RebootRequired = null);
