namespace CydeLix.Engines.Startup;

// These go over the wire as camelCase strings (RpcJson), so the member names are the values the
// Copilot (012) and Insights (006) compare against: "machine", "high", "disable", "manual", "safe".

/// <summary>Where an autostart entry is stored.</summary>
public enum StartupLocation { Run, StartupFolder }

public enum StartupScope { User, Machine }

public enum ImpactLevel { Unknown, Low, Medium, High }

public enum SuggestionAction { Keep, Disable, Delay }

public enum ServiceStatus { Unknown, Stopped, Starting, Stopping, Running, Paused }

public enum ServiceStartType { Automatic, AutomaticDelayed, Manual, Disabled, Boot, System }

public enum ServiceCategory { Other, Core, Security, Network, Devices, Media, Gaming, Telemetry, Update }

/// <summary>How risky it is to turn something off.</summary>
public enum RiskTier { Safe, Low, Medium, High }
