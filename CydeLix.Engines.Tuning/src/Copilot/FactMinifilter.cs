/*
 * Record of one minifilter's name, altitude text, instance count and frame number.
 */
namespace CydeLix.Engines.Tuning.Copilot
{
    public sealed record FactMinifilter(string Name = "", string Altitude = "", int Instances = 0, int Frame = 0);
}
