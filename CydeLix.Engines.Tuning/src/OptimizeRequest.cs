namespace CydeLix.Engines.Tuning;

/// <summary>Optimization request.</summary>
public sealed record OptimizeRequest(string Letter, OptimizeMode Mode);
