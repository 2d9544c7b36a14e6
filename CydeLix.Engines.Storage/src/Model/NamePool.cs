namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// Every file and directory name of a scan, stored once as UTF-16 in large char blocks and
/// addressed by (start, length), so the tree holds no string per entry. A name never straddles
/// two blocks and blocks never move, so decoding is safe while the scan appends (under the tree's
/// lock).
/// </summary>
internal sealed class NamePool
{
    private const int BlockBits = 16;
    private const int BlockSize = 1 << BlockBits;

    private char[][] _blocks = [];
    private int _used = BlockSize; // full, so the first Add opens block 0

    /// <summary>Stores <paramref name="name"/> and returns its start; <paramref name="length"/> is its length.</summary>
    public int Add(ReadOnlySpan<char> name, out ushort length)
    {
        length = (ushort)name.Length;
        if (_used + name.Length > BlockSize)
        {
            var grown = new char[_blocks.Length + 1][];
            Array.Copy(_blocks, grown, _blocks.Length);
            grown[^1] = new char[BlockSize];
            _blocks = grown;
            _used = 0;
        }
        var block = _blocks.Length - 1;
        name.CopyTo(_blocks[block].AsSpan(_used));
        var start = (block << BlockBits) + _used;
        _used += name.Length;
        return start;
    }

    /// <summary>Copies the name at (start, length) into <paramref name="destination"/> and returns its length.</summary>
    public int Decode(int start, ushort length, Span<char> destination)
    {
        Span(start, length).CopyTo(destination);
        return length;
    }

    public string GetString(int start, ushort length) => new(Span(start, length));

    private ReadOnlySpan<char> Span(int start, ushort length) =>
        _blocks[start >> BlockBits].AsSpan(start & (BlockSize - 1), length);
}
