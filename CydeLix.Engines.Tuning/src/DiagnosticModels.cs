namespace CydeLix.Engines.Tuning;

/// <summary>The classified identity of a drive, used by the optimizer and diagnostics.</summary>
public enum DriveKind { Ssd, Hdd, Removable, Network, Optical, Unknown }

/// <summary>What the optimizer should do about a drive.</summary>
public enum OptimizeRecommendation { Trim, Defrag, None, Analyze }

/// <summary>The action the user chose to run on a drive.</summary>
public enum OptimizeMode { Trim, Defrag, Analyze, SlabConsolidate }

/// <summary>What level of judgement a diagnostic carries.</summary>
public enum DiagnosticStatus { Good, Warn, Bad, Info }

/// <summary>A game-store launcher.</summary>
public enum GameLauncher { Steam, Epic, Gog, Xbox, Battlenet, Ubisoft, Ea, Other }

/// <summary>Power plan the user can select when applying a tweak to one game.</summary>
public enum PowerPlanChoice { HighPerformance, Ultimate, Balanced, Keep }

/// <summary>Priority the user can select when applying a tweak to one game.</summary>
public enum ProcessPriority { Idle, BelowNormal, Normal, AboveNormal, High, Realtime }

/// <summary>Windows graphics preference the user can select for one game executable.</summary>
public enum GpuPreferenceChoice { HighPerformance, Keep }
