namespace CydeLix.Engines.Tuning;

/// <summary>Optimization result.</summary>
/// <param name="Letter">Volume letter.</param>
/// <param name="Mode">Mode.</param>
/// <param name="FragmentationBefore">Before optimization NN% or null when unknown.</param>
/// <param name="FragmentationAfter">After optimization NN% or null when unknown.</param>
/// <param name="Output">Output text.</param>
public sealed record OptimizeResult(
    string Letter,
    OptimizeMode Mode,
    double? FragmentationBefore,
    double? FragmentationAfter,
    string Output);
