namespace CydeLix.Engines.Drivers;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLix.Core.Rpc;

/// <summary>
/// Renders an inventory as a file a person or a help desk can act on: JSON for anything that will
/// re-read it, CSV for anything that will open it in a spreadsheet.
/// </summary>
internal static class InventoryExport
{
    /// <summary>
    /// Copies the shared RPC options so indenting here does not change RPC output.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(RpcJson.Options) { WriteIndented = true };

    public static string Json(
        DateTime generatedUtc,
        string version,
        IEnumerable<DeviceInfo> devices,
        IEnumerable<DriverPackage> packages,
        IEnumerable<KernelDriverInfo> kernel)
    {
        // The anonymous type's member names become the JSON property names, subject to the naming
        // policy in the copied options.
        var document = new
        {
            generatedUtc,
            application = "CydeLix",
            version,
            note = "Read from this PC. Nothing was sent anywhere.",
            devices = devices.ToList(),
            driverFiles = packages.ToList(),
            kernelDrivers = kernel.ToList()
        };
        return JsonSerializer.Serialize(document, Indented);
    }

    /// <summary>
    /// One worksheet. Device names are written as Windows reports them, not transliterated.
    /// </summary>
    public static string Csv(
        IEnumerable<DeviceInfo> devices,
        IEnumerable<DriverPackage> packages,
        IEnumerable<KernelDriverInfo> kernel)
    {
        StringBuilder sb = new();
        // The header is written without CsvCell because its fixed names hold no special
        // characters.
        sb.AppendLine(string.Join(',', CsvHeader));

        foreach (DeviceInfo d in devices)
        {
            Row(sb,
                "Device",
                d.Name,
                d.ClassName,
                d.DriverProvider ?? d.Manufacturer,
                d.DriverVersion,
                Date(d.DriverDateUtc),
                d.InstanceId,
                d.Status switch
                {
                    DeviceStatus.Ok => "Working",
                    DeviceStatus.Problem => "Problem" + (d.ProblemCode is int c ? $" (code {c})" : ""),
                    DeviceStatus.Disabled => "Disabled",
                    _ => "Not connected"
                },
                null,
                Join(
                    d.InfName,
                    d.Service,
                    d.MarketingVersion is null ? null : "Vendor version " + d.MarketingVersion,
                    d.FirstInstalledUtc is { } f ? "First installed " + Date(f) : null,
                    d.LastArrivalUtc is { } a ? "Last connected " + Date(a) : null));
        }

        foreach (DriverPackage p in packages)
        {
            Row(sb,
                "Driver package",
                p.OriginalName,
                p.ClassName,
                p.Provider,
                p.Version,
                Date(p.DateUtc),
                p.PublishedName,
                p.InUse ? "In use" : p.Superseded ? "Superseded" : "Not in use",
                p.Signer,
                Join(p.StorePath, $"{p.SizeBytes} bytes"));
        }

        foreach (KernelDriverInfo k in kernel)
        {
            Row(sb,
                k.Type == KernelDriverType.FileSystem ? "File system driver" : "Kernel driver",
                k.DisplayName ?? k.Name,
                null,
                k.Company,
                k.FileVersion,
                null,
                k.ImagePath,
                (k.State == DriverState.Running ? "Running" : k.State == DriverState.Inactive ? "Stopped" : "Other") + ", starts " + k.Start.ToString().ToLowerInvariant(),
                k.Signer ?? k.Signature.ToString(),
                Join(
                    k.Name,
                    k.Orphaned ? "File missing" : null,
                    k.KnownVulnerable is { } v ? v.Match == VulnerableMatch.Hash ? "On Microsoft's list of known vulnerable drivers" : "Possible match on Microsoft's list of known vulnerable drivers" : null,
                    k.HvciCompatible == false ? "Looks incompatible with memory integrity (heuristic)" : null));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null, empty and whitespace parts are left out, so no stray "; " separators appear.
    /// </summary>
    private static string Join(params string?[] parts)
        => string.Join("; ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// Dates are written as ISO "2020-01-02" in the invariant culture, independent of the PC's
    /// regional format.
    /// </summary>
    private static string? Date(DateTime? utc)
        => utc is null ? null : utc.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static void Row(StringBuilder sb, params string?[] cells)
        => sb.AppendLine(string.Join(',', cells.Select(CsvCell)));

    // Spreadsheets treat a cell that begins with =, +, - or @ as a formula and will evaluate it,
    // which is both a way of mangling text that merely started with a symbol and, with a crafted
    // value, a way of executing something when the file is opened. The apostrophe disables that.
    internal static string CsvCell(string? value)
    {
        string v = value ?? "";
        // Tab and carriage return are also escaped, since some spreadsheets skip leading
        // whitespace before spotting a formula.
        if (v.Length > 0 && v[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            v = "'" + v;
        }
        // Cells with commas, quotes or line breaks are quoted and inner quotes doubled: a"b,c
        // becomes "a""b,c".
        return v.IndexOfAny([',', '"', '\n', '\r']) < 0
            ? v
            : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>The column names the CSV is written with.</summary>
    public static readonly string[] CsvHeader =
    [
        "Type", "Name", "Class", "Provider", "Version", "Date",
        "Identifier", "Status", "Signer", "Details"
    ];
}
