namespace CydeLix.Engines.Tuning.Copilot.Understanding;

public sealed partial class IntentScorer
{
    /// <summary>
    /// Whether the utterance filled the slot an intent's EntityBoosts or RequiredEntities name:
    /// app | process | game | drive | amount | count | window | service | category | folder |
    /// page | resource | ordinal | tweak:&lt;category&gt;.
    /// </summary>
    public static bool Has(Entities e, string type) => type switch
    {
        "app" => e.Processes.Count > 0 || e.Game is not null || e.Service is not null,
        "process" => e.Processes.Count > 0,
        "game" => e.Game is not null,
        "drive" => e.Drives.Count > 0,
        "amount" or "size" => e.Bytes is not null,
        "count" => e.Count is not null,
        "window" or "time" => e.Window is not null || e.TimeWord is not null,
        "service" => e.Service is not null,
        "category" => e.Categories.Count > 0,
        "folder" => e.Folders.Count > 0 || e.HasFolderPronoun,
        "page" => e.Page is not null,
        "resource" => e.Resources.Count > 0,
        "ordinal" => e.Ordinal is not null,
        _ when type.StartsWith("tweak:", StringComparison.Ordinal) =>
            e.Categories.Any(c => c.Equals(type["tweak:".Length..], StringComparison.OrdinalIgnoreCase)),
        _ => false,
    };
}
