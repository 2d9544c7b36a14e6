using System.Collections.Generic;

namespace CydeLix.Engines.Tuning;

/// <summary>
/// A locally-detected LLM runtime.
/// </summary>
public sealed record DetectedLlm(
    LlmProvider Provider,
    string Endpoint,
    IReadOnlyList<string> Models,
    double? LatencyMs = null);

/// <summary>
/// Public view of the Copilot configuration.
///
/// <para>
/// Excludes <c>ApiKey</c> and other secrets.
/// </para>
/// </summary>
public sealed record CopilotSettings
{
    /// <summary>
    /// Defaults to true, so a settings object built without naming this field reports the assistant
    /// as on; the same holds for Streaming and RememberSessions.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>When true, AI calls target the local endpoint.</summary>
    public bool UseLocalLlm { get; init; } = false;
    public string? LocalEndpoint { get; init; }
    public string? Model { get; init; }
    public CopilotStatus? Status { get; init; }
    /// <summary>
    /// Null here differs from an empty list, which holds no entries.
    /// </summary>
    public IReadOnlyList<DetectedLlm>? Detected { get; init; }
    public bool Streaming { get; init; } = true;
    public bool RememberSessions { get; init; } = true;
}

/// <summary>
/// Partial-update DTO for the Copilot settings. Null fields mean "leave unchanged".
/// </summary>
public sealed record CopilotSettingsPatch
{
    /// <summary>
    /// Nullable so that null can mean "leave unchanged"; a plain bool would always carry false and
    /// switch the setting off.
    /// </summary>
    public bool? Enabled { get; init; }
    public string? LocalEndpoint { get; init; }
    public string? Model { get; init; }
    public bool? UseLocalLlm { get; init; }
    public bool? Streaming { get; init; }
    public bool? RememberSessions { get; init; }
}
