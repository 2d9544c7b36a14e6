using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Engines.Safety;

/// <summary>
/// The real <see cref="ISystemRestoreApi"/>. Restore points are read and created through the
/// SystemRestore class in the "root\default" WMI namespace. The protection state comes from the
/// SystemRestore registry key, with SystemRestoreConfig as a fallback. The creation frequency is
/// kept in the registry.
///
/// The WMI connection enables the privileges held by the caller's token. Creating a restore point
/// needs an elevated process, so <see cref="SafetyModule"/> checks
/// <see cref="Platform.RequireElevation"/> before starting that job.
/// </summary>
internal sealed class WmiSystemRestoreApi : ISystemRestoreApi
{
    private const string Namespace = @"\\.\root\default";
    private const string RegistryKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string FrequencyValue = "SystemRestorePointCreationFrequency";

    /// <summary>
    /// Each call opens a new, connected scope. Connect throws when WMI is unreachable, and the
    /// constructor is not meant to swallow that.
    /// </summary>
    private static ManagementScope Scope()
    {
        var options = new ConnectionOptions
        {
            EnablePrivileges = true,
            Impersonation = ImpersonationLevel.Impersonate,
        };
        var scope = new ManagementScope(Namespace, options);
        scope.Connect();
        return scope;
    }

    // --- ISystemRestoreApi ------------------------------------------------------------

    public IReadOnlyList<RawRestorePoint> ListRestorePoints()
    {
        var scope = Scope();
        var query = new ObjectQuery(
            "SELECT SequenceNumber, Description, CreationTime, RestorePointType FROM SystemRestore");
        // The searcher and the result collection are disposed. Each row is also disposed on its
        // own inside the loop, because rows hold COM references.
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var results = searcher.Get();
        var list = new List<RawRestorePoint>();
        foreach (ManagementBaseObject row in results)
        {
            using (row)
            {
                // A missing SequenceNumber or RestorePointType reads as 0. CreationTime is kept as
                // the raw WMI string, and parsing is left to the caller.
                list.Add(new RawRestorePoint(
                    SequenceNumber: Convert.ToUInt32(row["SequenceNumber"] ?? 0u, CultureInfo.InvariantCulture),
                    Description: row["Description"] as string,
                    CreationTime: row["CreationTime"] as string,
                    RestorePointType: Convert.ToUInt32(row["RestorePointType"] ?? 0u, CultureInfo.InvariantCulture)));
            }
        }
        return list;
    }

    /// <summary>
    /// Reads DisableSR and RPSessionInterval from the SystemRestore registry key first. When the
    /// registry gives no answer, falls back to SystemRestoreConfig over WMI. Returns null when
    /// neither source can be read.
    /// </summary>
    public bool? IsProtectionEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKey);
            if (key is not null)
            {
                // DisableSR set to a nonzero value wins over everything else. A value of 0 does
                // not settle the answer, so RPSessionInterval is checked next.
                if (key.GetValue("DisableSR") is int disabled && disabled != 0) return false;
                // Only DWORD values are read as int. A missing value, or one of another registry
                // type, falls through to the WMI query.
                if (key.GetValue("RPSessionInterval") is int interval) return interval != 0;
            }
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // best effort
        }

        // The first row of SystemRestoreConfig decides the answer. An empty result falls through
        // to null.
        try
        {
            using ManagementObjectSearcher searcher = new(Scope(),
                new ObjectQuery("SELECT RPSessionInterval FROM SystemRestoreConfig"));
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementBaseObject row in results)
            {
                using (row)
                {
                    return Convert.ToUInt32(row["RPSessionInterval"] ?? 0u, CultureInfo.InvariantCulture) != 0;
                }
            }
        }
        catch (Exception ex) when (
            ex is ManagementException or System.Runtime.InteropServices.COMException
                or UnauthorizedAccessException or InvalidOperationException)
        {
            // WMI class not reachable
        }

        return null;
    }

    public uint CreateRestorePoint(string description, uint restorePointType, uint eventType)
    {
        var scope = Scope();
        var options = new ManagementPath("SystemRestore");
        using var systemRestore = new ManagementClass(scope, options, new ObjectGetOptions());

        using ManagementBaseObject parameters = systemRestore.GetMethodParameters("CreateRestorePoint");
        parameters["Description"] = description;
        parameters["RestorePointType"] = restorePointType;
        parameters["EventType"] = eventType;

        using ManagementBaseObject? result = systemRestore.InvokeMethod("CreateRestorePoint", parameters, null);
        // A null result or a missing ReturnValue is reported as 0.
        return Convert.ToUInt32(result?["ReturnValue"] ?? 0u, CultureInfo.InvariantCulture);
    }

    public uint? GetCreationFrequencyMinutes()
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKey);
        // The registry holds the value as a signed DWORD. A negative value becomes a large uint
        // when cast.
        return key?.GetValue(FrequencyValue) is int value ? (uint)value : null;
    }

    public void SetCreationFrequencyMinutes(uint? minutes)
    {
        using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKey, writable: true)
                                ?? Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryKey, writable: true)!;
        if (minutes is null)
        {
            // Clearing the frequency removes the value instead of writing 0, and a value that is
            // already absent is not an error.
            key.DeleteValue(FrequencyValue, throwOnMissingValue: false);
            return;
        }
        // The value is stored as a DWORD. A minutes value above int.MaxValue is cast unchecked
        // into a negative int.
        key.SetValue(FrequencyValue, (int)minutes.Value, RegistryValueKind.DWord);
    }
}
