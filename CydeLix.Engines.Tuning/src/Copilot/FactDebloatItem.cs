/*
 * An immutable record describes one removable item. By default it is an appx entry in the balanced
 * tier, not installed, not applied, reversible, needs no elevation and has a null size.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CydeLix.Engines.Tuning.Copilot;

public sealed record FactDebloatItem(
    string Id = "",
    string Name = "",
    string Description = "",
    string CategoryId = "",
    string Tier = "balanced",
    string Kind = "appx",
    bool Installed = false,
    bool Applied = false,
    bool Reversible = true,
    bool RequiresElevation = false,
    long? SizeBytes = null);
