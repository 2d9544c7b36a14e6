/*
 * Turns a startup item's kind, scope, registry view and key into one pipe-separated string and
 * parses such strings back into the struct.
 */
using Microsoft.Win32;

namespace CydeLix.Engines.Startup.Startup;

public readonly record struct StartupItemId(string Kind, StartupScope Scope, RegistryView View, string Key)
{
    public override string ToString()
    {
        // Any view other than Registry32, Default included, is written as "64".
        var viewTag = View == RegistryView.Registry32 ? "32" : "64";
        var scopeTag = Scope == StartupScope.User ? "user" : "machine";
        return $"{Kind}|{scopeTag}|{viewTag}|{Key}";
    }

    public static bool TryParse(string? id, out StartupItemId parsed)
    {
        parsed = default;
        if (string.IsNullOrEmpty(id)) return false;
        // The limit of four keeps pipes inside the key, so "Run|user|32|A|B" gives key "A|B".
        var parts = id.Split('|', 4);
        if (parts.Length != 4) return false;

        // Unknown scope text falls back to Machine, and unknown view text to Registry64.
        var scope = parts[1] == "user" ? StartupScope.User : StartupScope.Machine;
        var view = parts[2] == "32" ? RegistryView.Registry32 : RegistryView.Registry64;
        parsed = new StartupItemId(parts[0], scope, view, parts[3]);
        return true;
    }
}
