/*
 * Holds constant string tags for undo journal entries and the contract for a remedy that
 * asynchronously turns a RemediationContext into a RemediationResult.
 */
namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>Stable undo journal tags.</summary>
public static class AutoBeastUndo
{
    /// <summary>
    /// These are const values, so their text is compiled into every assembly that references them;
    /// a changed value reaches callers only after they are rebuilt.
    /// </summary>
    public const string Engine = "autobeast";
    public const string HibernateOff = "hibernate.off";
    public const string ReservedStorageDisabled = "reservedStorage.disabled";
    public const string RegistryWrite = "registry.write";
    public const string ServiceCycled = "service.cycled";
    public const string StorageSense = "storageSense.enabled";
    public const string CleanerSubJob = "cleaner.subjob";
    public const string Irreversible = "tool.irreversible";
}

/// <summary>
/// A Cleaner-domain remedy.
/// </summary>
public interface IRemediator
{
    Task<RemediationResult> RemediateAsync(RemediationContext context);
}
