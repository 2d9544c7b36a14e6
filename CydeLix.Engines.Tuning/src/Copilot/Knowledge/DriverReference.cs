/*
 * Two fixed lookup tables, built once when the type is first used and shared read-only by every
 * caller: device problem codes keyed by number, and stop codes keyed by hex value and symbolic
 * name. Each row carries a message, a likely cause and what to try, and stop codes also carry a
 * category word such as "driver" or "storage". Problem finds a row by exact number. Stop first
 * normalises free text and matches it against names, and only then reads the text as a hex number.
 * Neither method changes state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>
/// Static holder for the two tables and their lookups, so callers never need to build an instance.
/// The rows are plain data, and adding one only means appending a constructor call to the matching
/// array.
/// </summary>
public static class DriverReference
{
    // The codes a faulting component most often holds in Device Manager, looked up
    // by number.
    public static readonly IReadOnlyList<ProblemCode> ProblemCodes = new[]
    {
        new ProblemCode(1,  "This device is not configured correctly", "It has no driver, or the driver's settings are wrong.", "Update or reinstall the driver."),
        new ProblemCode(3,  "The driver might be corrupted, or the system is low on memory", "The driver file is damaged, or memory ran short when the device started.", "Restart, close big programs, then reinstall the driver."),
        new ProblemCode(10, "This device cannot start", "The driver loaded but the device did not start: a faulty or missing driver file, a power or hardware fault.", "Update or reinstall the driver and restart; for a USB device try another port and no hub, and check the maker's firmware."),
        new ProblemCode(12, "This device cannot find enough free resources", "Two devices claim the same resource, or the firmware has none left to give.", "Restart, update the BIOS, and disable or remove the other device that clashes."),
        new ProblemCode(14, "This device cannot work properly until you restart", "A driver install or change is waiting for a restart.", "Restart the PC."),
        new ProblemCode(18, "Reinstall the drivers for this device", "The driver registration is incomplete or damaged.", "Uninstall the device, restart and let Windows reinstall it."),
        new ProblemCode(19, "Windows cannot start this device because its configuration is incomplete or damaged", "The registry entry for the device or its class, often an upper or lower filter, is damaged or points at a missing driver.", "Uninstall and reinstall the device; if it keeps happening, a filter entry is stale, and the filter fix on the devices view removes it."),
        new ProblemCode(21, "Windows is removing this device", "The device is in the middle of being removed.", "Wait a moment, or restart."),
        new ProblemCode(22, "This device is disabled", "Someone or something switched the device off.", "Enable the device again."),
        new ProblemCode(24, "This device is not present, not working properly, or does not have all its drivers installed", "The device was unplugged or failed, or its drivers are incomplete.", "Reconnect it and scan for hardware changes; if it is gone for good, remove the entry."),
        new ProblemCode(28, "The drivers for this device are not installed", "No driver is installed for the hardware.", "Install the maker's driver, or let Windows Update look for one."),
        new ProblemCode(29, "This device is disabled because the firmware did not give it the resources it needs", "The BIOS or UEFI turned the device off.", "Enable the device in the BIOS or UEFI."),
        new ProblemCode(31, "This device is not working properly because Windows cannot load its drivers", "A driver or one of its files is missing or damaged, or a filter driver is broken.", "Reinstall the driver; if it fails again, check the class filters and run System File Checker."),
        new ProblemCode(32, "A driver for this device has been disabled", "The driver's service is set to disabled.", "Set the service to its normal start type, or reinstall the driver."),
        new ProblemCode(33, "Windows cannot determine which resources this device needs", "The firmware could not describe the device.", "Update the BIOS or UEFI; if it is an old device, check its jumpers or settings."),
        new ProblemCode(34, "Windows cannot determine the settings for this device", "The device needs manual settings, which modern Windows rarely allows.", "Check the device's own documentation, or update the BIOS."),
        new ProblemCode(35, "The system firmware does not have enough information to set up this device", "The BIOS table for the device is incomplete.", "Update the BIOS or UEFI."),
        new ProblemCode(36, "This device is requesting an interrupt that is configured for another type", "A conflict in the BIOS interrupt settings.", "Check the BIOS interrupt and PCI settings, or update the BIOS."),
        new ProblemCode(37, "Windows cannot initialize the driver for this hardware", "The driver started and then failed on its first call.", "Reinstall or update the driver."),
        new ProblemCode(38, "Windows cannot load the driver because a previous instance is still in memory", "An earlier copy of the driver did not unload.", "Restart the PC."),
        new ProblemCode(39, "Windows cannot load the driver; it may be corrupted or missing", "A driver file is damaged or absent.", "Reinstall the driver, then run System File Checker."),
        new ProblemCode(40, "Windows cannot access this hardware because its service key is missing or wrong", "The registry entry that names the driver service is damaged.", "Uninstall the device and reinstall the driver."),
        new ProblemCode(41, "Windows loaded the driver but cannot find the hardware", "The driver is installed for a device that is not there, common with removed or virtual devices.", "Remove the device entry; if the hardware should exist, check its connection."),
        new ProblemCode(42, "Windows cannot load the driver because a duplicate device is already running", "Two devices with the same identity exist.", "Restart; if it stays, remove the duplicate entry."),
        new ProblemCode(43, "Windows stopped this device because it reported problems", "The device or its driver told Windows that something failed. On USB devices it is often the cable, hub or power; on a graphics card, heat, power or the driver.", "Unplug and reconnect, try another port, update or roll back the driver, and for a graphics card check temperatures and power cables."),
        new ProblemCode(44, "An application or service has shut this device down", "A program stopped the device.", "Restart the PC."),
        new ProblemCode(45, "This hardware device is not connected to the computer", "The device was connected once and is not now.", "Reconnect it; the entry is harmless otherwise and can be removed."),
        new ProblemCode(46, "Windows cannot use this device because the system is shutting down", "The device was queried while Windows was closing.", "Restart; it clears on its own."),
        new ProblemCode(47, "Windows cannot use this device because it was prepared for safe removal", "You used Safely Remove and did not unplug it.", "Unplug the device and plug it back in."),
        new ProblemCode(48, "The software for this device was blocked because it is known to have problems with Windows", "Windows has a block on this driver version because it caused crashes or security trouble.", "Get a newer driver from the maker; do not try to force the old one."),
        new ProblemCode(49, "Windows cannot start new devices because the system hive is too large", "The registry hive that holds device entries has hit its size limit, usually from thousands of old hidden devices.", "Remove old hidden devices from Device Manager, then restart."),
        new ProblemCode(50, "Windows cannot apply all the properties for this device", "A setting stored for the device is invalid.", "Reinstall or update the driver."),
        new ProblemCode(51, "This device is waiting on another device to start", "It depends on a device that has not started.", "Fix the device it depends on first, usually the next problem in the list."),
        new ProblemCode(52, "Windows cannot verify the digital signature for this driver", "The driver is unsigned, was changed after signing, or its signature is not trusted by Windows.", "Install a signed driver from the maker; do not turn off signature checking to make it load."),
        new ProblemCode(54, "This device has failed and is being reset", "The firmware reset the device.", "Restart; if it repeats, update the BIOS and the device driver.")
    };

    /// <summary>
    /// Linear scan over the problem table, comparing only the numeric code, with the first matching
    /// row winning. The table has gaps; 2 and 53, for example, have no row, so asking for them
    /// returns FirstOrDefault's default instead of throwing.
    /// </summary>
    public static ProblemCode? Problem(int code) => ProblemCodes.FirstOrDefault(c => c.Code == code);

    // The stop codes that come up, with what they usually mean and what to try.
    public static readonly IReadOnlyList<StopCode> StopCodes = new[]
    {
        new StopCode("0x0A", "IRQL_NOT_LESS_OR_EQUAL", "A driver or the kernel touched memory it should not at that moment; usually a driver, sometimes bad RAM.", "The driver named on the blue screen, then memory tests.", "driver"),
        new StopCode("0x1A", "MEMORY_MANAGEMENT", "A serious memory fault: bad RAM, an unstable memory profile, or a driver corrupting memory.", "Run the memory test, turn XMP or EXPO off, then check drivers.", "memory"),
        new StopCode("0x1E", "KMODE_EXCEPTION_NOT_HANDLED", "Kernel code, usually a driver, raised an error nothing handled.", "The driver named on the screen.", "driver"),
        new StopCode("0x24", "NTFS_FILE_SYSTEM", "The NTFS driver hit damage on the drive.", "Check the drive for errors and its health.", "storage"),
        new StopCode("0x3B", "SYSTEM_SERVICE_EXCEPTION", "A driver, often graphics, an anti-cheat or an antivirus, failed while a program called the kernel.", "Update the graphics driver, then security and anti-cheat software.", "driver"),
        new StopCode("0x4E", "PFN_LIST_CORRUPT", "Corrupt memory bookkeeping: a driver, or bad RAM.", "Run the memory test and update drivers.", "memory"),
        new StopCode("0x50", "PAGE_FAULT_IN_NONPAGED_AREA", "Windows asked for memory that does not exist: bad RAM, a driver, antivirus, or a damaged file system.", "Run the memory test, then security software and drivers.", "memory"),
        new StopCode("0x7A", "KERNEL_DATA_INPAGE_ERROR", "Windows could not read needed data back from disk: cable, controller, failing drive or a bad page file area.", "Check the drive's health and cables.", "storage"),
        new StopCode("0x7B", "INACCESSIBLE_BOOT_DEVICE", "Windows lost the drive it starts from: a storage mode change, a missing storage driver or a failing drive.", "Undo any BIOS storage mode change and check the drive.", "storage"),
        new StopCode("0x7E", "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "A system thread, usually in a named driver, failed.", "The .sys file named on the screen.", "driver"),
        new StopCode("0x7F", "UNEXPECTED_KERNEL_MODE_TRAP", "The CPU hit a fault Windows could not handle: bad RAM, overheating, an overclock or a driver.", "Temperatures, memory, and any overclock.", "hardware"),
        new StopCode("0x9F", "DRIVER_POWER_STATE_FAILURE", "A driver did not handle sleep or wake properly.", "Update chipset, network and graphics drivers and check power settings.", "driver"),
        new StopCode("0xA0", "INTERNAL_POWER_ERROR", "A power management failure, often a driver or firmware.", "Update the BIOS and chipset drivers.", "driver"),
        new StopCode("0xA5", "ACPI_BIOS_ERROR", "The firmware's power tables are not what Windows expects.", "Update the BIOS or UEFI.", "hardware"),
        new StopCode("0xBE", "ATTEMPTED_WRITE_TO_READONLY_MEMORY", "A driver wrote to memory it must not change.", "The driver named on the screen.", "driver"),
        new StopCode("0xC2", "BAD_POOL_CALLER", "A driver misused kernel memory.", "Recently installed or updated drivers.", "driver"),
        new StopCode("0xC4", "DRIVER_VERIFIER_DETECTED_VIOLATION", "Driver Verifier caught a driver breaking a rule; that is its job.", "The driver named on the screen, and turn Verifier off when done.", "driver"),
        new StopCode("0xC5", "DRIVER_CORRUPTED_EXPOOL", "A driver damaged the kernel pool.", "The driver named on the screen.", "driver"),
        new StopCode("0xC9", "DRIVER_VERIFIER_IOMANAGER_VIOLATION", "Driver Verifier caught an I/O rule violation.", "The driver named, and turn Verifier off when done.", "driver"),
        new StopCode("0xD1", "DRIVER_IRQL_NOT_LESS_OR_EQUAL", "A driver touched pageable memory at too high a level; network, graphics and antivirus drivers are the usual suspects.", "The .sys file named on the screen.", "driver"),
        new StopCode("0xDA", "SYSTEM_PTE_MISUSE", "A driver mismanaged page table entries.", "Recently installed drivers.", "driver"),
        new StopCode("0xEA", "THREAD_STUCK_IN_DEVICE_DRIVER", "A graphics driver stopped responding for too long.", "Clean install of the graphics driver and check temperatures.", "graphics"),
        new StopCode("0xEF", "CRITICAL_PROCESS_DIED", "A process Windows cannot run without ended: damaged system files, a bad driver or a failing drive.", "System File Checker and DISM, then drivers and drive health.", "system"),
        new StopCode("0xF4", "CRITICAL_OBJECT_TERMINATION", "A critical process or thread ended, often because of the drive or its connection.", "Check the drive and cables.", "storage"),
        new StopCode("0xFC", "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY", "A driver tried to run code from memory marked as data.", "The driver named on the screen.", "driver"),
        new StopCode("0x101", "CLOCK_WATCHDOG_TIMEOUT", "A CPU core stopped answering: an overclock or undervolt, a BIOS or CPU fault.", "Undo any overclock or undervolt and update the BIOS.", "hardware"),
        new StopCode("0x109", "CRITICAL_STRUCTURE_CORRUPTION", "Something changed kernel code or structures: bad RAM, a driver or a hardware fault.", "Run the memory test, then check drivers.", "memory"),
        new StopCode("0x116", "VIDEO_TDR_FAILURE", "The graphics driver did not recover after a reset.", "Clean install of the graphics driver, temperatures and power.", "graphics"),
        new StopCode("0x117", "VIDEO_TDR_TIMEOUT_DETECTED", "The graphics driver did not respond in time; Windows usually recovers and writes a dump of the stall.", "Clean install of the graphics driver, temperatures and power.", "graphics"),
        new StopCode("0x119", "VIDEO_SCHEDULER_INTERNAL_ERROR", "The graphics scheduler detected a fatal violation.", "Graphics driver and GPU health.", "graphics"),
        new StopCode("0x124", "WHEA_UNCORRECTABLE_ERROR", "The hardware itself reported an error it could not correct: CPU, RAM, an overclock or undervolt, power or heat.", "Undo overclocks, check temperatures and run the memory test.", "hardware"),
        new StopCode("0x133", "DPC_WATCHDOG_VIOLATION", "A driver kept the system busy too long, often a storage or network driver or an SSD firmware issue.", "Update storage and chipset drivers and the SSD firmware.", "driver"),
        new StopCode("0x139", "KERNEL_SECURITY_CHECK_FAILURE", "Kernel memory was found corrupted: a driver, memory or hardware.", "Drivers first, then memory.", "driver"),
        new StopCode("0x13A", "KERNEL_MODE_HEAP_CORRUPTION", "A driver damaged the kernel heap.", "The driver named on the screen.", "driver"),
        new StopCode("0x154", "UNEXPECTED_STORE_EXCEPTION", "The store component failed, often a failing SSD or a security program.", "Drive health, SSD firmware and antivirus.", "storage")
    };

    /// <summary>
    /// Looks a stop code up by its name or its hex; case, underscores and leading
    /// zeros are ignored.
    /// </summary>
    public static StopCode? Stop(string codeOrName)
    {
        // Null, empty or all-space input stops here. Without this check, the Trim call on the next
        // line would throw on null.
        if (string.IsNullOrWhiteSpace(codeOrName)) return null;
        // Builds a single key used for both the name check and the hex check: trim, drop every
        // underscore, then uppercase. For example, " video_tdr_failure " becomes
        // "VIDEOTDRFAILURE". Underscores are removed before the hex check too, so "0x_116" becomes
        // "0X116" and still matches. Spaces inside the text are not removed, so "video tdr
        // failure" matches no name and later fails the hex-digit test.
        string key = codeOrName.Trim().Replace("_", "").ToUpperInvariant();
        // Names are tried before hex, and each table name has its underscores stripped the same
        // way as the key, so "VIDEOTDRFAILURE" matches VIDEO_TDR_FAILURE. The comparison ignores
        // case, although the key is already uppercase. The first match returns straight away, so a
        // name match is never reinterpreted as hex.
        foreach (StopCode s in StopCodes)
            if (s.Name.Replace("_", "").Equals(key, StringComparison.OrdinalIgnoreCase)) return s;
        // The key is already uppercase, so a typed "0x" shows up here as "0X" and is cut off.
        // Without a prefix the whole key counts as hex, so "124" is read as 0x124
        // (WHEA_UNCORRECTABLE_ERROR), not as the decimal number 124.
        string hex = key.StartsWith("0X") ? key[2..] : key;
        // Anything left after the prefix must be non-empty and made only of hex digits. A bare
        // "0x" leaves an empty string, and text such as "VIDEO TDR FAILURE" holds spaces and
        // non-hex letters, so both return null here without touching the table.
        if (hex.Length == 0 || !hex.All(Uri.IsHexDigit)) return null;
        // Leading zeros are dropped so that padded and short forms compare equal. "0x0000000A",
        // "0x0A" and "A" all become "A", which is what the table's "0x0A" also becomes on the last
        // line.
        hex = hex.TrimStart('0');
        // An all-zero value such as "0x0000" trims down to nothing and returns null here, before
        // any comparison is made.
        if (hex.Length == 0) return null;
        // Each table hex has its first two characters cut off, which relies on every row being
        // written with a "0x" prefix as all current rows are, and then loses its leading zeros the
        // same way as the input. Trace: input "0x0a" becomes key "0X0A", then hex "0A", then "A",
        // and row "0x0A" also reduces to "A", giving IRQL_NOT_LESS_OR_EQUAL. A value with no row,
        // such as "0x2", falls through to FirstOrDefault's default.
        return StopCodes.FirstOrDefault(s => s.Hex[2..].TrimStart('0').Equals(hex, StringComparison.OrdinalIgnoreCase));
    }
}
