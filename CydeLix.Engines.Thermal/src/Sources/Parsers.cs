/*
 * Decodes little-endian byte buffers into disk sizes, temperature readings and device descriptors,
 * and turns the results into display strings. Each parser checks the buffer length first and
 * returns null, zero or an empty string rather than reading past the end. The temperature
 * constants match the 24-byte header and 16-byte per-entry stride that ParseStorageTemperature
 * uses.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace CydeLix.Engines.Thermal.Sources;

internal static class Parsers
{
    public const int TemperatureHeaderSize = 24;
    public const int TemperatureInfoSize = 16;

    /// <summary>
    /// Reads a signed 64-bit value at byte 24, so at least 32 bytes are needed; a negative value is
    /// clamped to 0.
    /// </summary>
    public static long ParseDiskSize(ReadOnlySpan<byte> buffer) =>
        buffer.Length >= 32
            ? Math.Max(0L, BinaryPrimitives.ReadInt64LittleEndian(buffer[24..]))
            : 0L;

    public static StorageTemperature? ParseStorageTemperature(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 24) return null;
        short critical = BinaryPrimitives.ReadInt16LittleEndian(buffer[8..]);
        short warning  = BinaryPrimitives.ReadInt16LittleEndian(buffer[10..]);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(buffer[12..]);
        // Caps entries at 32 and requires the whole table to fit; for example, a count of 2 needs
        // 24 + 2 × 16 = 56 bytes.
        if (count > 32 || 24 + count * 16 > buffer.Length) return null;

        var entries = new List<(ushort, short, short)>(count);
        for (int i = 0; i < count; i++)
        {
            int o = 24 + i * 16;
            var e = buffer[o..];
            entries.Add((
                BinaryPrimitives.ReadUInt16LittleEndian(e),      // index
                BinaryPrimitives.ReadInt16LittleEndian(e[2..]),  // current
                BinaryPrimitives.ReadInt16LittleEndian(e[4..]))); // overthreshold
        }
        return new(critical, warning, entries);
    }

    public static DeviceDescriptor? ParseDeviceDescriptor(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 36) return null;
        // Both strings are found through 32-bit offsets stored in the buffer itself, measured from
        // its start.
        string vendor  = AsciiAt(buffer, BinaryPrimitives.ReadUInt32LittleEndian(buffer[12..]));
        string product = AsciiAt(buffer, BinaryPrimitives.ReadUInt32LittleEndian(buffer[16..]));
        int busType    = BinaryPrimitives.ReadInt32LittleEndian(buffer[28..]);
        return new(vendor, product, busType, buffer[10] != 0);
    }

    private static string AsciiAt(ReadOnlySpan<byte> buffer, uint offset)
    {
        // An offset of 0 or one past the buffer means the string is absent, so it yields an empty
        // string.
        if (offset == 0 || offset >= buffer.Length) return "";
        var span = buffer[(int)offset..];
        // Reads up to the first zero byte, or to the end of the buffer if there is none.
        int end = span.IndexOf((byte)0);
        if (end >= 0) span = span[..end];
        return Encoding.ASCII.GetString(span).Trim();
    }

    /// 931 GB and 1.02 TB, in decimal units.
    public static string FormatCapacity(long bytes)
    {
        if (bytes <= 0) return "";
        double gb = bytes / 1_000_000_000.0;
        if (gb >= 1000)
        {
            double tb = gb / 1000.0;
            // Whole terabytes lose their decimals: 2,500,000,000,000 bytes gives tb 2.5, which is
            // 0.5 from 3, so it prints "2.5 TB".
            return (Math.Abs(tb - Math.Round(tb)) < 0.05 ? Math.Round(tb).ToString("0") : tb.ToString("0.#")) + " TB";
        }
        return Math.Round(gb).ToString("0") + " GB";
    }

    /// <summary>
    /// Keeps only values from 11 through 149; anything else counts as not reported.
    /// </summary>
    public static double? Threshold(short v) => v is > 10 and < 150 ? v : null;

    /// Vendor first then product, never doubled when the product string carries the
    /// vendor itself, and without a bus-type vendor such as NVMe or ATA.
    public static string DriveName(DeviceDescriptor d)
    { string product = d.Product, vendor = d.Vendor; return (vendor.Length > 0 && !product.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) && !vendor.Equals("NVMe", StringComparison.OrdinalIgnoreCase) && !vendor.Equals("ATA", StringComparison.OrdinalIgnoreCase) ? vendor + " " + product : product).Trim(); }
    public sealed record StorageTemperature(
        short Critical, short Warning,
        IReadOnlyList<(ushort Index, short Current, short Over)> Entries);

    public sealed record DeviceDescriptor(
        string Vendor, string Product, int BusType, bool Removable);
}
