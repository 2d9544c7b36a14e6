using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>
/// One teaching guide: what a thing is, the steps to deal with it and when to worry, with the
/// phrases that ask for it. Every guide is also an intent, "knowledge." + Id.
/// </summary>
public sealed record Topic
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Explanation { get; init; }
    public string[] Steps { get; init; } = [];
    public string WhenToWorry { get; init; } = "";
    public string[] Phrases { get; init; } = [];
    public string[] Keywords { get; init; } = [];
    public string[] Negatives { get; init; } = [];
    public TopicAction[] Actions { get; init; } = [];
    public FactNeeds Needs { get; init; }
    public string ClarifyLabel { get; init; } = "";
    public string ClarifyExample { get; init; } = "";
    public string[] Overrides { get; init; } = [];
    public double Threshold { get; init; } = 2.5;
    /// <summary>A one-line direct answer given before the explanation, when the guide has one.</summary>
    public string? Direct { get; init; }
    /// <summary>Ids of guides worth reading next.</summary>
    public string[] Related { get; init; } = [];
    /// <summary>Deeper notes shown when more detail is asked for.</summary>
    public string[] Expert { get; init; } = [];

    public string IntentId => "knowledge." + Id;
}

/// <summary>
/// A guide's action: a page to open (Route) or an RPC to offer (RpcMethod with Params).
/// </summary>
public sealed record TopicAction(
    string Label,
    string? Route,
    string? RpcMethod,
    object? Params,
    RiskTier Risk,
    bool NeedsElevation);
