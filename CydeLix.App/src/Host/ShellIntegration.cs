using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.App.Host;

/// <summary>Windows shell integration: Start with Windows and the Explorer context menu.</summary>
internal sealed class ShellIntegration
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string RunValueName = "CydeLix";
    private const string CommandKey = "Software\\Classes\\Directory\\shell\\CydeLix\\command";

    private readonly string _exePath;
    private readonly IRegistryAccess _registry;

    public ShellIntegration(string exePath, IRegistryAccess? registry = null)
    {
        _exePath = exePath;
        // A supplied IRegistryAccess replaces the real registry, which lets the classification run
        // against fixed values.
        _registry = registry ?? new WindowsRegistry();
    }

    public string ExePath => _exePath;

    /// <summary>
    /// Reads the Run keys once and classifies the result with
    /// <see cref="ShellIntegrationSpec.Classify"/>. A failing hive is skipped
    /// and logged instead of throwing.
    /// </summary>
    public StartupProbe ProbeStartup()
    {
        var runValues = new List<RunValue>();
        // Both hives are read before classifying so a foreign entry in either scope is seen; a
        // failure in one still lets the other contribute.
        foreach (var root in new[] { RegistryRoot.CurrentUser, RegistryRoot.LocalMachine })
        {
            try
            {
                foreach (var (name, raw) in _registry.ReadStrings(root, RunKey))
                    runValues.Add(new RunValue(root, name, raw));
            }
            catch (Exception ex)
            {
                Log.Warn($"Run key ({root}) could not be read: {ex.Message}");
            }
        }

        return ShellIntegrationSpec.Classify(_exePath, runValues);
    }

    /// <summary>True when "Start with Windows" is set and points at this exe.</summary>
    public bool IsStartWithWindowsEnabled() => ProbeStartup().Enabled;

    /// <summary>The startup entry that points at another binary (a moved or old
    /// install), if any.</summary>
    public ForeignStartupEntry? FindForeignStartupEntry() => ProbeStartup().Foreign;

    /// <summary>Enables or disables Start with Windows for the current user.</summary>
    public void SetStartWithWindows(bool enabled)
    {
        try
        {
            // Only the current-user hive is written; a machine-scope entry is never created or
            // removed here.
            if (enabled)
                _registry.WriteString(RegistryRoot.CurrentUser, RunKey,
                    RunValueName, ShellIntegrationSpec.RunCommand(_exePath));
            else
                _registry.DeleteValue(RegistryRoot.CurrentUser, RunKey,
                    RunValueName);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Start with Windows could not be " + (enabled ? "enabled" : "disabled") + ": " + ex.Message, ex);
        }
    }

    /// <summary>Removes the foreign startup entry. Returns what was removed.</summary>
    public ForeignStartupEntry? RemoveForeignStartupEntry()
    {
        // This probes the registry again rather than reusing an earlier result, so the name
        // deleted is the one present now.
        var foreign = FindForeignStartupEntry();
        if (foreign is null) return null;
        // Any scope other than "machine" maps to the current-user hive, so an unexpected scope
        // value deletes from HKCU, not HKLM.
        var root = foreign.Scope == "machine" ? RegistryRoot.LocalMachine : RegistryRoot.CurrentUser;

        try
        {
            // Deleting from the machine hive usually needs elevation; the failure surfaces as
            // InvalidOperationException with the registry error inside.
            _registry.DeleteValue(root, RunKey, foreign.Name);
            return foreign;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"The startup entry \"{foreign.Name}\" could not be removed: {ex.Message}", ex);
        }
    }

    /// <summary>True when the Explorer folder context menu command is installed
    /// and carries the analyze switch.</summary>
    public bool IsContextMenuInstalled()
    {
        try
        {
            var command = _registry.ReadString(RegistryRoot.CurrentUser, CommandKey, null);
            // A command value without the analyze switch counts as not installed, so an entry left
            // by another build reads as off.
            return command is not null && command.Contains("--analyze", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Warn($"Context menu keys could not be read: {ex.Message}");
            return false;
        }
    }

    /// <summary>Adds or removes the Explorer folder context menu entry.</summary>
    public void SetContextMenu(bool enabled)
    {
        try
        {
            if (enabled)
            {
                foreach (var value in ShellIntegrationSpec.ContextMenuValues(_exePath))
                    _registry.WriteString(RegistryRoot.CurrentUser, value.KeyPath, value.ValueName, value.Value);
            }
            else
            {
                // Removal deletes whole key trees rather than the values written on enable, so any
                // extra subkeys under them go too.
                foreach (var key in ShellIntegrationSpec.ContextMenuKeys)
                    _registry.DeleteKeyTree(RegistryRoot.CurrentUser, key);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "The Explorer context menu could not be " + (enabled ? "added" : "removed") + ": " + ex.Message, ex);
        }
    }
}
