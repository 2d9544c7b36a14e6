/*
 * Turns byte counts into short display strings, dividing by 1024 for each unit step.
 */
namespace CydeLix.Core.Files;

public static class ByteSize
{
    public const long KiB = 1024;
    public const long MiB = 1024 * KiB;
    public const long GiB = 1024 * MiB;
    public const long TiB = 1024 * GiB;

    public static string Format(long bytes, int decimals = 1)
    {
        if (bytes < 0) return "-" + Format(-bytes, decimals);
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < Units.Length - 1)
        {
            v /= 1024;
            i++;
        }

        // Below 1 KiB the exact integer is printed, so 1023 gives "1023 B", while 1536 gives "1.5
        // KB". Units stop growing at PB.
        return i == 0 ? $"{bytes} B" : v.ToString($"F{decimals}") + " " + Units[i];
    }

    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];
}
