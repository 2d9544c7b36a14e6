/*
 * Holds a fixed table of Windows services, each with a plain description and advice, and looks an
 * entry up by its service name or display name. The lookup first tries exact case-insensitive
 * matches and then falls back to substring matches. Because each pass returns the first hit, array
 * order decides which entry wins when several match.
 */
using System;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot.Skills
{
    public static class ServiceKnowledge
    {
        /// <summary>
        /// Name is the service key and DisplayName its shown title; Find searches both. SafeManual
        /// marks entries whose advice allows a manual start or disabling. For example, it is true
        /// for Spooler and false for Windows Update.
        /// </summary>
        public sealed record Entry(string Name, string DisplayName, string What, string Advice, bool SafeManual);

        /// <summary>
        /// Order matters here: Find returns the first match, so an earlier entry can shadow a later
        /// one in the substring pass.
        /// </summary>
        private static readonly Entry[] Items =
        {
            new("SysMain", "SysMain (Superfetch)", "Preloads frequently used apps into memory and manages memory compression. On an SSD its benefit is small; on a hard disk it helps.",
                "Leave it on. Set it to manual only if it causes sustained disk activity on a hard disk after boot.", false),
            new("wuauserv", "Windows Update", "Downloads and installs Windows updates.", "Keep it automatic; disabling it stops security updates.", false),
            new("DiagTrack", "Connected User Experiences and Telemetry", "Sends diagnostic data to Microsoft.", "Safe to disable; the Debloat page does it reversibly.", true),
            new("dmwappushservice", "Device Management WAP Push", "Routes telemetry and MDM push messages.", "Safe to disable on a home PC.", true),
            new("WSearch", "Windows Search", "Indexes files for Start-menu and Explorer search.", "Keep it unless you never use search; Outlook search depends on it.", false),
            new("Spooler", "Print Spooler", "Queues print jobs.", "Manual is safe if you never print; it starts on demand.", true),
            new("BITS", "Background Intelligent Transfer Service", "Downloads updates and Store content in the background.", "Keep it; Windows Update needs it.", false),
            new("XblAuthManager", "Xbox Live Auth Manager", "Signs you in to Xbox services.", "Manual is safe unless you use Game Pass or Store games.", true),
            new("XboxGipSvc", "Xbox Accessory Management", "Manages Xbox controllers and accessories.", "Manual is safe; it starts when a controller connects.", true),
            new("RemoteRegistry", "Remote Registry", "Lets other computers edit this registry remotely.", "Disable it on a home PC.", true),
            new("Fax", "Fax", "Fax support.", "Disable it.", true),
            new("wisvc", "Windows Insider Service", "Manages Insider preview builds.", "Manual is safe if you are not in the Insider program.", true),
            new("Winmgmt", "Windows Management Instrumentation", "Answers system queries for management tools, Task Manager and CydeLix.", "Keep it; half of Windows depends on it.", false),
            new("W32Time", "Windows Time", "Keeps the clock synchronised.", "Keep it.", false),
            new("DoSvc", "Delivery Optimization", "Downloads updates from peers and shares them.", "Keep it automatic (delayed); you can turn off peer sharing in Settings.", false),
            new("WinDefend", "Microsoft Defender Antivirus Service", "The antivirus.", "Keep it.", false),
            new("Audiosrv", "Windows Audio", "Plays sound.", "Keep it.", false),
            new("bthserv", "Bluetooth Support Service", "Bluetooth device discovery and pairing.", "Manual is safe if you have no Bluetooth devices.", true),
            new("TapiSrv", "Telephony", "Legacy telephony API support.", "Manual is safe.", true),
            new("Themes", "Themes", "Visual styles and themes.", "Keep it; disabling it makes Windows look like 1998.", false),
            new("NVDisplay.ContainerLocalSystem", "NVIDIA Display Container LS", "NVIDIA driver helper services.", "Keep it; the driver needs it.", false),
        };

        /// <summary>
        /// Returns null when neither pass matches. The fallback checks whether the display name
        /// contains the query, or whether the query contains the service key. For example, "print"
        /// fails the exact pass, then matches "Print Spooler" and yields the Spooler entry;
        /// "restart spooler" matches through the key instead. An empty string yields the first
        /// entry, SysMain, because every display name contains it.
        /// </summary>
        public static Entry? Find(string name) =>
            Items.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || e.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? Items.FirstOrDefault(e => e.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase) || name.Contains(e.Name, StringComparison.OrdinalIgnoreCase));
    }
}
