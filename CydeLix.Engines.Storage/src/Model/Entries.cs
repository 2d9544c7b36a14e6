namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// Príznaky záznamu odvodené z atribútov súboru.
/// </summary>
[Flags]
internal enum EntryFlags : byte
{
    /// <summary>
    /// Stored in one byte, so all eight bits are used and no further flag fits without widening the
    /// type.
    /// </summary>
    None = 0,
    Hidden = 1 << 0,
    System = 1 << 1,
    ReadOnly = 1 << 2,
    Reparse = 1 << 3,
    Compressed = 1 << 4,
    Encrypted = 1 << 5,
    Cloud = 1 << 6,   // placeholder / recall / offline
    AccessDenied = 1 << 7,
}

/// <summary>Surový záznam adresára pred agregáciou.</summary>
internal struct RawEntry
{
    /// <summary>
    /// The name is not stored here; NameStart and NameLength point into shared name storage held
    /// elsewhere.
    /// </summary>
    public int NameStart;
    public ushort NameLength;
    public uint Attributes;
    public uint ReparseTag;
    public long Size;
    public long MtimeTicks;
    public long AtimeTicks;
    public byte Category;
    public EntryFlags Flags;
    /// <summary>
    /// Set for entries the scan should recurse into.
    /// </summary>
    public bool Descend;
}
