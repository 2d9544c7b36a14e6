using System.Runtime.InteropServices;
using CydeLix.Core.Logging;

namespace CydeLix.App.Host;

/// <summary>
/// Whether the internet connection is metered, from the Network List Manager's cost
/// (INetworkCostManager), so scheduled update checks do not download on it.
/// </summary>
internal static class NetworkCost
{
    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    private const uint NLM_CONNECTION_COST_FIXED = 0x2;
    private const uint NLM_CONNECTION_COST_VARIABLE = 0x4;
    private const uint NLM_CONNECTION_COST_OVERDATALIMIT = 0x10000;
    private const uint NLM_CONNECTION_COST_ROAMING = 0x40000;

    /// <summary>True for a fixed or per-byte data plan, one over its limit, or roaming; false when unknown.</summary>
    public static bool IsMetered()
    {
        object? manager = null;
        try
        {
            var type = Type.GetTypeFromCLSID(NetworkListManagerClsid, throwOnError: true)!;
            manager = Activator.CreateInstance(type);
            // A null destination asks for the cost of the machine's internet connection.
            if (manager is not INetworkCostManager costs || costs.GetCost(out var cost, IntPtr.Zero) != 0)
                return false;
            return (cost & (NLM_CONNECTION_COST_FIXED | NLM_CONNECTION_COST_VARIABLE |
                            NLM_CONNECTION_COST_OVERDATALIMIT | NLM_CONNECTION_COST_ROAMING)) != 0;
        }
        catch (Exception ex)
        {
            Log.Debug("Network cost could not be read: " + ex.Message);
            return false;
        }
        finally
        {
            if (manager is not null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager);
        }
    }

    /// <summary>Only the first method is declared; the others follow it in the vtable and are not called.</summary>
    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        [PreserveSig]
        int GetCost(out uint pCost, IntPtr pDestIPAddr);
    }
}
