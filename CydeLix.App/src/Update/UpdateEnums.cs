using System.Text.Json;

namespace CydeLix.App.Update;

/// <summary>
/// The update state the UI reads: <c>disabled | idle | checking | upToDate |
/// downloading | ready | installing | error</c>, as plain data with a stable wire name.
/// </summary>
internal enum UpdateState
{
    /// <summary>The updater is switched off for this build or config.</summary>
    Disabled,
    /// <summary>
    /// Idle is the resting state between checks, distinct from Disabled, which means the updater is
    /// switched off.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    /// <summary>
    /// Installing follows Ready, once a downloaded update is being applied.
    /// </summary>
    Installing,
    Error,
}

/// <summary>The three answers the exact gate gives.</summary>
internal enum UpdateVerdict
{
    /// <summary>Strictly newer under semver precedence - the only one that installs.</summary>
    Newer,
    /// <summary>Equal under precedence, so a no-op even though the bytes differ.</summary>
    UpToDate,
    /// <summary>Malformed, signature missing or wrong, or not newer - never installs.</summary>
    Rejected,
}
