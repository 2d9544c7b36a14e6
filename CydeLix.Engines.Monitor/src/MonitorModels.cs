namespace CydeLix.Engines.Monitor;

// ── Process model ────────────────────────────────────────────

public enum ProcessCategory { System, App, Background, Service, Game, Browser, Unknown }
public enum SignatureState { Signed, Unsigned, Unknown }
public enum ProcessSort { Cpu, Memory, Io, Name, Gpu }
public enum ProcessAction { Kill, Suspend, Resume, SetPriority, OpenLocation }
public enum ProcessPriority { Idle, BelowNormal, Normal, AboveNormal, High, Realtime }

// ── Hardware / alert model ───────────────────────────────────

public enum DriveKind { Ssd, Hdd, Removable, Network, Optical, Unknown }
public enum TempSource { Wmi, Nvidia, Amd, Estimate }
public enum GpuVendor { Nvidia, Amd, Intel, Other }

/// <summary>
/// The alert/notification system. The user defines guardrail rules (a metric, a threshold, a sustained time);
/// <see cref="Alerts.AlertEvaluator"/> checks them against each tick's metrics and returns the breaches to deliver.
/// </summary>
public enum AlertMetric { Cpu, Memory, Gpu, DiskActive, Temp, FreeSpace, Network }
/// <summary>
/// Declared from least to most serious. Severity picks Info only for network rules.
/// </summary>
public enum AlertSeverity { Info, Warning, Critical }
