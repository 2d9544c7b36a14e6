namespace CydeLix.Engines.Tuning.Copilot.Skills;

// Params for thermal.settings.set, shaped as the thermal engine's settings patch: a field left
// null is left unchanged.

/// <summary>{ enabled }: alerts on or off.</summary>
public sealed record BoolParams(bool Enabled);

/// <summary>{ preset }: "relaxed", "default" or "strict".</summary>
public sealed record StringParams(string Preset);

/// <summary>{ channels: { copilot } } with optional enabled and preset.</summary>
public sealed record ChannelsParams(CopilotChannel Channels, bool? Enabled, string? Preset);

/// <summary>The Copilot inbox channel of the alert channels.</summary>
public sealed record CopilotChannel(bool Copilot);
