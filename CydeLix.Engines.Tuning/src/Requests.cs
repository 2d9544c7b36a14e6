using System.Collections.Generic;

namespace CydeLix.Engines.Tuning;

/// <summary>Request carrying a profile id.</summary>
public sealed record BoostRequest(string ProfileId);

/// <summary>Request carrying a list of ids.</summary>
public sealed record IdsRequest(IReadOnlyList<string> Ids);
