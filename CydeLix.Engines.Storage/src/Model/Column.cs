namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// One growable column of <see cref="ScanTree"/>. Values live in fixed-size chunks that never
/// move once allocated, so a reader holding an index stays valid while the scan appends (appends
/// are serialised by the tree's lock) and a multi-million-entry scan never copies its data to grow.
/// </summary>
internal sealed class Column<T>
{
    private const int ChunkBits = 14;
    private const int ChunkSize = 1 << ChunkBits;
    private const int ChunkMask = ChunkSize - 1;

    private T[][] _chunks = [];
    private int _count;

    public int Count => Volatile.Read(ref _count);

    public T this[int index]
    {
        get
        {
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            return _chunks[index >> ChunkBits][index & ChunkMask];
        }
        set
        {
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            _chunks[index >> ChunkBits][index & ChunkMask] = value;
        }
    }

    public void Add(T value)
    {
        var index = _count;
        var chunk = index >> ChunkBits;
        if (chunk == _chunks.Length)
        {
            // Only the small array of chunk references is copied; the chunks themselves stay put.
            var grown = new T[chunk + 1][];
            Array.Copy(_chunks, grown, chunk);
            grown[chunk] = new T[ChunkSize];
            _chunks = grown;
        }
        _chunks[chunk][index & ChunkMask] = value;
        // The count is published last, so a reader never sees an index whose value is not stored.
        Volatile.Write(ref _count, index + 1);
    }
}
