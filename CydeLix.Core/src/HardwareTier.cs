/*
 * Three hardware performance levels, ordered from Low to High.
 */
namespace CydeLix.Core;

public enum HardwareTier
{
    Low,
    Mid,
    High,
}
