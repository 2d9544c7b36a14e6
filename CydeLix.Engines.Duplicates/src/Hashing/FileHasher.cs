using System.IO.Hashing;
using Microsoft.Win32.SafeHandles;

namespace CydeLix.Engines.Duplicates.Hashing;

/// <summary>What the partial pass learned about one file.</summary>
/// <param name="PartialHash">Fingerprint of the first and last <see cref="FileHasher.SampleBytes"/>.</param>
/// <param name="FullHash">Set when the file was small enough to be read whole.</param>
/// <param name="Identity">The physical file, read with the whole-file hash.</param>
internal readonly record struct PartialHashResult(ulong PartialHash, UInt128? FullHash, FileIdentity? Identity);

/// <summary>
/// Content fingerprints of the scan: a cheap 64-bit hash of a file's first and last 64 KB that
/// splits most same-size files apart, and a 128-bit hash of the whole content that confirms a
/// copy. xxHash is used for both: the hashes only compare files on this machine, so speed matters
/// and collision resistance against an attacker does not.
/// </summary>
internal static class FileHasher
{
    public const int SampleBytes = 64 * 1024;
    private const int FullBufferBytes = 1024 * 1024;
    private const FileShare Share = FileShare.ReadWrite | FileShare.Delete;

    public static PartialHashResult HashPartial(string path, long size, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, Share);
        if (size <= 2 * SampleBytes)
        {
            // Head and tail would cover the whole file anyway, so it is read once and gets its
            // whole-file hash here, sparing the full pass a second open.
            var all = new byte[size];
            var read = ReadAt(handle, all, 0);
            var content = all.AsSpan(0, read);
            return new PartialHashResult(XxHash64.HashToUInt64(content), XxHash128.HashToUInt128(content),
                FileIdentityReader.TryGet(handle));
        }

        var sample = new byte[2 * SampleBytes];
        var head = ReadAt(handle, sample.AsSpan(0, SampleBytes), 0);
        var tail = ReadAt(handle, sample.AsSpan(head, SampleBytes), size - SampleBytes);
        return new PartialHashResult(XxHash64.HashToUInt64(sample.AsSpan(0, head + tail)), null, null);
    }

    public static async Task<(UInt128 Hash, FileIdentity? Identity)> HashFullAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, Share, FullBufferBytes,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hasher = new XxHash128();
        var buffer = new byte[FullBufferBytes];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            hasher.Append(buffer.AsSpan(0, read));
        return (hasher.GetCurrentHashAsUInt128(), FileIdentityReader.TryGet(stream.SafeFileHandle));
    }

    public static string ToHex(UInt128 hash) => hash.ToString("x32");

    /// <summary>Fills <paramref name="buffer"/> from <paramref name="offset"/> until it is full or
    /// the file ends; returns the bytes read.</summary>
    private static int ReadAt(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = RandomAccess.Read(handle, buffer[total..], offset + total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
