namespace CydeLix.Engines.Monitor.Hardware
{
    /// <summary>Logical GPU adapter as exposed by DXGI / WMI.</summary>
    public sealed record GpuAdapter(
        string Name,
        ulong? Luid,
        long? VramBytes,
        string? Driver,
        GpuVendor Vendor,
        bool IsSoftware);
}
