namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>
/// Shared wording for advice that involves changing a boot setting, kept in one place so every
/// place that gives this advice says the same thing.
/// </summary>
public static class DriverAdvice
{
    /// <summary>
    /// The `bcdedit` command that turns test signing off again.
    /// </summary>
    public const string TestSigningOff = "bcdedit /set testsigning off";

    /// <summary>
    /// The paragraph that must accompany any advice to change a boot setting (running bcdedit, or
    /// disabling Secure Boot in firmware). A boot setting change can put BitLocker's protected
    /// volume into recovery, where it asks for the 48-digit recovery key, and without that key the
    /// drive cannot be opened.
    /// </summary>
    public const string BitLockerFirst =
        "Before you change this boot setting, check whether BitLocker or device encryption is on: make "
        + "sure you have the recovery key, and suspend protection for one restart (Settings, Privacy & "
        + "security, Device encryption, or `manage-bde -protectors -disable C: -RebootCount 1` in an "
        + "administrator prompt). Otherwise the next start can ask for the 48-digit recovery key, and "
        + "without it the drive cannot be opened.";

    /// <summary>
    /// The same caution, shortened so it can be dropped into a longer sentence.
    /// </summary>
    public const string BitLockerShort =
        "first keep your BitLocker recovery key and suspend BitLocker for one restart, because this "
        + "boot setting can otherwise trigger recovery";
}
