namespace CydeLix.Engines.Storage.Model;

/// <summary><para>Transient per-producer buffer for one directory listing; <see cref="ScanTree"/> takes its lock once per batch, not per entry.</para>
/// <para>Structure-of-arrays over a single char block, so a large folder needs only a few allocations.
/// Not thread-safe — access must be serialised externally.</para></summary>
internal sealed class ListingBatch
{
    /// <summary>Contiguous UTF-16 name storage referenced by index from every <see cref="RawEntry"/> name field.</summary>
    public char[] Chars = new char[16 * 1024];

    /// <summary>Number of valid chars in <see cref="Chars"/>. Reset per directory.</summary>
    public int CharCount;

    /// <summary>Non-directory entries gathered for the current directory.</summary>
    public readonly List<RawEntry> Files = new(256);

    /// <summary>Directory entries gathered for the current directory.</summary>
    public readonly List<RawEntry> Dirs = new(64);

    /// <summary>
    /// Keeps the arrays and their capacity, so the next directory reuses the same buffers.
    /// </summary>
    public void Reset()
    {
        CharCount = 0;
        Files.Clear();
        Dirs.Clear();
    }

    /// <summary>Copies <paramref name="name"/> into <see cref="Chars"/> and returns its start offset.</summary>
    public int AddName(ReadOnlySpan<char> name)
    {
        // The new length is computed in int, so it can overflow only once the char block nears
        // int.MaxValue.
        var need = CharCount + name.Length;
        if (need > Chars.Length)
            Array.Resize(ref Chars, Math.Max(Chars.Length * 2, need));
        name.CopyTo(Chars.AsSpan(CharCount));
        var start = CharCount;
        CharCount += name.Length;
        return start;
    }

    /// <summary>
    /// The span aliases Chars, so it goes stale once a later AddName resizes the array.
    /// </summary>
    public ReadOnlySpan<char> NameOf(in RawEntry e) => new(Chars, e.NameStart, e.NameLength);
}
