namespace CydeLix.Engines.Thermal;

/// <summary>One live reading, as the evaluator needs it.</summary>
public sealed record ThermalReading(string SensorId, string Name, ThermalGroup Group, double Celsius);
