/*
 * Bundles one execution run's settings in an immutable record: quarantine and restore-point
 * switches, acknowledged strings, the actor, an optional profile id and a restore-point keep
 * count.
 */
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Planning;

namespace CydeLix.Engines.AutoBeast.Execution;

public sealed record ExecuteOptions(
    bool Quarantine,
    bool CreateRestorePoint,
    IReadOnlySet<string> Acknowledged,
    RunActor Actor,
    string? ProfileId,
    int KeepRestorePoints);
