/*
 * Maps Configuration Manager problem numbers to a DeviceProblem, which holds a short title, a
 * cause and a suggested fix. The mapping is built once into a static dictionary when the class is
 * first touched. Get returns the stored entry or a generic entry that carries the number. Has and
 * Codes let callers test or list which numbers have their own text. No member writes to the
 * dictionary after Build returns, so every later use only reads it.
 */
using System.Collections.Generic;

namespace CydeLix.Engines.Drivers;

// The Configuration Manager problem codes that Device Manager shows for a
// device ("This device is not working properly. Code 43").
public static class ProblemCodes
{
    /// <summary>
    /// Problem 22, the disabled state. Build uses this constant as the key for that entry, so the
    /// key and the constant cannot drift apart.
    /// </summary>
    public const int Disabled = 22;

    /// <summary>
    /// Filled by Build during type initialization. Disabled is a compile-time constant, so it
    /// already has its value when Build runs.
    /// </summary>
    private static readonly Dictionary<int, DeviceProblem> Table = Build();

    /// <summary>
    /// A known code returns the shared table entry; for example, Get(43) gives the entry whose
    /// title starts "The device reported a problem". Any other number, including 0, negatives and
    /// 58, gets a new object built on each call, so Get(99) titles itself "Windows reports problem
    /// code 99" with the generic cause and a reinstall-and-restart fix. Get therefore never returns
    /// null.
    /// </summary>
    public static DeviceProblem Get(int code)
    {
        return Table.TryGetValue(code, out var p) ? p : new DeviceProblem($"Windows reports problem code {code}", "Device Manager lists this code without a standard description.", "Reinstall the driver from the device maker, then restart Windows.");
    }

    /// <summary>
    /// Build adds every number from 1 through 57, so this is true exactly for that range and false
    /// for 0, negatives and 58 or more.
    /// </summary>
    public static bool Has(int code) => Table.ContainsKey(code);

    /// <summary>
    /// Returns the dictionary's live key collection, not a copy. Dictionary does not promise any
    /// enumeration order, so callers wanting sorted codes must sort them.
    /// </summary>
    public static IReadOnlyCollection<int> Codes => Table.Keys;

    /// <summary>
    /// Returns a new dictionary with one entry for each number from 1 to 57, written in ascending
    /// order.
    /// </summary>
    private static Dictionary<int, DeviceProblem> Build()
    {
        var d = new Dictionary<int, DeviceProblem>();
        // The helper stores through the indexer, so a repeated code replaces the earlier text
        // instead of throwing as Add would. A duplicate line would therefore fail silently, and
        // only the last line for that code would count.
        void P(int code, string title, string cause, string fix) => d[code] = new DeviceProblem(title, cause, fix);

        // Codes 1, 2, 4, 8, 18, 20 and 40 share this same fix text: uninstall so Windows
        // reinstalls, or install the maker's driver.
        P(1, "The device is not configured correctly", "Windows has no driver set up for this device, or its setup was never finished.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(2, "The device loader failed", "A required driver loader did not run for this device.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(3, "Windows ran low on memory or the driver is damaged", "The driver could not load because memory was short or its files are damaged.", "Close other programs and restart Windows. If it stays, reinstall the driver.");
        P(4, "The device settings in the registry are wrong", "The registry entry for this device is damaged or of the wrong type.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(5, "The driver needs a resource Windows cannot provide", "The driver asked for a hardware resource that Windows could not hand out.", "Restart Windows. If it stays, update the BIOS and the driver.");
        P(6, "Another device uses the same resources", "The boot configuration of the device conflicts with another device.", "Restart Windows. If it stays, update the BIOS and the chipset driver.");
        // Codes 7, 19, 31 and 39 send the user to the class filters in the Drivers tab, because
        // their causes name filter drivers or stale filter entries.
        P(7, "A filter driver failed", "A filter driver attached to this device could not start.", "Check the class filters in the Drivers tab and remove stale ones, then restart Windows.");
        P(8, "The driver loader is missing", "A loader that the device needs is missing from this PC.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(9, "Windows cannot identify the hardware", "The device reports invalid identifiers, which is usually a firmware or cable fault.", "Reconnect the device or try another port. Update the BIOS if it is built in.");
        P(10, "The device cannot start", "The driver loaded but the device refused to start. This is the most common code after an update or a loose connection.", "Restart Windows, reconnect the device, then update or roll back the driver.");
        P(11, "The device failed", "The device reported a failure to Windows.", "Reconnect the device. If it stays, update or roll back the driver.");
        P(12, "Not enough free resources", "The device needs an interrupt or memory range that another device already holds.", "Disable a device you do not use, update the BIOS and chipset driver, then restart.");
        P(13, "Windows cannot verify the device resources", "The resources the device uses could not be confirmed.", "Restart Windows. Update the BIOS and the driver if it stays.");
        // Codes 14, 15, 23, 38, 44 and 56 offer only a restart as the fix.
        P(14, "A restart is needed", "The device works only after Windows restarts.", "Restart Windows.");
        P(15, "The device is being re-enumerated", "Windows is still working out the device configuration.", "Restart Windows.");
        P(16, "Windows cannot identify all the resources the device uses", "The device configuration is incomplete.", "Update the driver, then restart Windows.");
        P(17, "The device asks for an unknown resource type", "The driver asked for a resource Windows does not know.", "Install the latest driver from the device maker.");
        P(18, "The drivers must be reinstalled", "Windows asked for the drivers of this device to be installed again.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(19, "The device settings in the registry are incomplete or damaged", "The device or one of its filter entries is damaged. Stale filter entries cause this often.", "Check the class filters in the Drivers tab, or reinstall the device.");
        P(20, "The device loader failed to start", "The legacy loader of this device did not start.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(21, "Windows is removing the device", "The device is being removed and has not finished.", "Wait a moment, then restart Windows.");
        // Keyed through the constant rather than a literal 22; its fix is the one action here that
        // re-enables the device instead of reinstalling or restarting.
        P(Disabled, "The device is disabled", "Someone or something turned this device off.", "Enable the device.");
        P(23, "The device loader is not ready", "The loader for this device was not ready when Windows started it.", "Restart Windows.");
        P(24, "The device is missing, not working or has no driver", "Windows lists the device but cannot reach it, or its drivers are not installed.", "Reconnect the device and reinstall the driver.");
        // Codes 25 and 26 carry identical title, cause and fix, so a user sees the same text for
        // either number.
        P(25, "Windows is still setting up the device", "The device setup has not finished.", "Wait a moment, then restart Windows.");
        P(26, "Windows is still setting up the device", "The device setup has not finished.", "Wait a moment, then restart Windows.");
        P(27, "The device has no valid resource configuration", "Windows found no valid set of resources for the device.", "Update the BIOS and the driver, then restart Windows.");
        P(28, "The drivers for this device are not installed", "No driver is installed for this device.", "Install the driver from the device maker or run Windows Update.");
        P(29, "The device is turned off in the firmware", "The BIOS or UEFI switched this device off, or it gave Windows no resources.", "Turn the device on in the BIOS or UEFI settings.");
        P(30, "The device shares an interrupt Windows cannot share", "Two devices use the same interrupt and one cannot share it.", "Restart Windows. Update the BIOS if it stays.");
        P(31, "Windows cannot load the drivers for this device", "The driver or its service is missing, damaged or blocked. A stale filter entry in the registry is a common cause.", "Reinstall the driver. Check the class filters in the Drivers tab.");
        P(32, "The driver service is disabled", "The service the driver needs is set to disabled, or it is missing.", "Set the driver service start type back to its default, or reinstall the driver.");
        P(33, "Windows cannot determine the resources the device needs", "A resource translator failed.", "Update the BIOS and the driver.");
        P(34, "Windows cannot determine the settings for this device", "The device needs manual configuration that Windows cannot make.", "Check the device documentation, or update the BIOS and driver.");
        P(35, "The firmware has no resource table for this device", "The BIOS did not provide the table Windows needs.", "Update the BIOS.");
        P(36, "The device asked for an interrupt that cannot be set up", "The interrupt of the device could not be translated.", "Update the BIOS and the chipset driver.");
        P(37, "Windows cannot initialize the driver", "The driver started and then failed in its entry routine.", "Update, roll back or reinstall the driver.");
        P(38, "An earlier copy of the driver is still in memory", "The previous driver instance was never unloaded.", "Restart Windows.");
        P(39, "Windows cannot load the driver; it may be damaged or missing", "A driver file is missing or damaged, or a stale filter entry points to a file that is gone.", "Reinstall the driver. Check the class filters in the Drivers tab.");
        P(40, "The driver service key is damaged or missing", "Windows cannot read the registry entry of the driver service.", "Uninstall the device and let Windows reinstall it, or install the driver from the device maker.");
        P(41, "The driver loaded but Windows cannot find the hardware", "The driver loaded and found no matching device. The hardware may be gone or the driver may be the wrong one.", "Reconnect the device, or uninstall the driver if the hardware is no longer there.");
        P(42, "Windows found another device with the same identifier", "Two devices report the same ID.", "Restart Windows. Remove the duplicate device.");
        P(43, "The device reported a problem and Windows stopped it", "The driver told Windows that the device failed. Graphics cards, USB devices and network adapters often report this after a crash or an overheat.", "Restart Windows, reconnect the device, then update or roll back the driver.");
        P(44, "A program or service stopped the device", "Something shut the device down on purpose.", "Restart Windows.");
        P(45, "The device is not connected", "The device was installed earlier and is not attached now.", "Reconnect the device. You can ignore this for a device you no longer use.");
        // Code 46 is the one entry whose fix tells the user to do nothing.
        P(46, "Windows is shutting down", "The device is not available because Windows is shutting down.", "Nothing to do.");
        P(47, "The device is held for removal", "The device was prepared for safe removal and has not been unplugged.", "Unplug the device and plug it in again.");
        P(48, "Windows blocked the software for this device", "The driver has known problems with this version of Windows.", "Get an updated driver from the device maker.");
        P(49, "Windows cannot start new devices because the registry is too large", "The system registry hive reached its size limit.", "Remove devices and drivers you no longer use, then restart Windows.");
        P(50, "Windows cannot apply all the device properties", "Some device settings could not be written.", "Reinstall the device.");
        P(51, "The device waits for another device", "The device cannot start until another device starts.", "Fix the other device first, or restart Windows.");
        P(52, "Windows cannot verify the digital signature of the driver", "The driver is unsigned, the signature is damaged, or it was changed after signing.", "Install a signed driver from the device maker.");
        P(53, "A kernel debugger reserved this device", "The device is in use by a kernel debugger.", "Turn off kernel debugging, then restart Windows.");
        P(54, "The device is resetting", "The device failed and Windows is resetting it.", "Wait a moment. If it repeats, update or roll back the driver.");
        P(55, "The console is locked", "Windows cannot start the device while the console is locked.", "Unlock the PC.");
        P(56, "The device needs more class configuration", "The device setup has an unfinished class configuration step.", "Restart Windows.");
        P(57, "The guest device assignment failed", "A virtual machine could not use the device.", "Check the virtual machine settings and restart it.");
        // The dictionary goes straight into Table with 57 entries. It is exposed only through the
        // read members above, never as a mutable reference.
        return d;
    }
}
