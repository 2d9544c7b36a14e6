namespace CydeLix.Engines.Insights.Dna;

/// <summary>
/// The three PC DNA dimensions, each 0..100 (higher = better).
/// </summary>
public sealed record DnaScores(double Health, double Cleanliness, double Performance);
