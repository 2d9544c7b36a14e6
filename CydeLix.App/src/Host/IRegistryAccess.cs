using System.Collections.Generic;

namespace CydeLix.App.Host;

/// <summary>The registry hives the shell integration touches.</summary>
internal enum RegistryRoot
{
    /// <summary>Per-user root (HKCU).</summary>
    CurrentUser,

    /// <summary>Machine root (HKLM).</summary>
    LocalMachine,
}

/// <summary>
/// The narrow registry surface the context-menu service stands on.
/// </summary>
internal interface IRegistryAccess
{
    /// <summary>String values of a key; null when the key is absent or unreadable.</summary>
    IReadOnlyDictionary<string, string>? ReadStrings(RegistryRoot root, string keyPath);

    /// <summary>One string value; null when missing.</summary>
    string? ReadString(RegistryRoot root, string keyPath, string? valueName);

    /// <summary>Writes (creating the key if needed) one string value.</summary>
    void WriteString(RegistryRoot root, string keyPath, string valueName, string value);

    /// <summary>Removes one value; succeeds silently when it is already absent.</summary>
    void DeleteValue(RegistryRoot root, string keyPath, string valueName);

    /// <summary>Removes an entire key tree; succeeds when the key is already absent.</summary>
    void DeleteKeyTree(RegistryRoot root, string keyPath);
}

/// <summary>Folder context-menu action codes forwarded to the running desktop app.</summary>
internal enum ForwardedAction
{
    /// <summary>Show the window.</summary>
    Show,

    /// <summary>Analyze the selected path.</summary>
    Analyze,

    /// <summary>The selected path was rejected.</summary>
    RejectedPath,

    /// <summary>Run an automation profile for the selected folder.</summary>
    RunProfile,

    /// <summary>Confirm the selected folder, then run an automation profile.</summary>
    ConfirmProfile,
}
