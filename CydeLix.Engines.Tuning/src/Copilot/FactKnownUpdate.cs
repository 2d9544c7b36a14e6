/*
 * Immutable record for a known update, where every field except Title defaults to null.
 */
using System;

namespace CydeLix.Engines.Tuning.Copilot
{
    public sealed record FactKnownUpdate(string Title = "", string Provider = null, string DriverClass = null, string Version = null, DateTime? DateUtc = null, string Model = null);
}
