using System.Text.Json.Serialization;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>Per-user ignore entry.</summary>
/// <param name="Id">Identifier of the entry.</param>
/// <param name="Kind">Kind of item matched (e.g. "path").</param>
/// <param name="Value">Match value.</param>
/// <param name="Namespace">Optional namespace filter. Null = all namespaces.</param>
/// <param name="Label">Optional display label shown alongside the value in the UI.</param>
/// <param name="Mode">Handling mode (e.g. "ignore").</param>
/// <param name="Note">Free-text annotation (eg why the user added it).</param>
/// <param name="CreatedUtc">UTC creation timestamp.</param>
/// <param name="Source">Origin marker.</param>
public sealed record FactIgnoreEntry(
    string Id = "",
    string Kind = "path",
    string Value = "",
    string? Namespace = null,
    string? Label = null,
    string Mode = "ignore",
    string? Note = null,
    DateTime? CreatedUtc = default,
    string? Source = null)
{
    /// <summary>Friendly render. Combines Label and Value so the UI doesn't have to do the same dance.</summary>
    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Label) ? Value : Label!;
}
