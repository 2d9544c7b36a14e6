/*
 * Two immutable value records, a commit-growth forecast and a standby-purge guard, whose fields
 * all default to zero, false or null.
 */
using System;

namespace CydeLix.Engines.Tuning.Copilot;

public sealed record FactCommitForecast(double SlopeBytesPerMin = 0, double? MinutesToLimit = null);

public sealed record FactStandbyGuard(bool Enabled=false, int Purges=0, DateTime? LastPurgeUtc=null);
