using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// PE-header heuristic that decides whether a kernel image could load under HVCI
/// (Core Isolation). HVCI rejects:
///
/// - any image whose section alignment is below 4 KiB
/// - any section that is both executable and writable
///
/// Unreadable input yields "no finding", never a verdict.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class HvciHeuristic
{
    private const int PageSize = 4096;
    private const uint Execute = 0x20000000; // IMAGE_SCN_MEM_EXECUTE
    private const uint Write = 0x80000000;   // IMAGE_SCN_MEM_WRITE

    /// <summary>True if HVCI would admit the image, false if it must block it, null if the PE cannot be read.</summary>
    public static bool? Evaluate(string path)
    {
        try
        {
            // FileShare.Write and Delete let the headers be read while another process holds the
            // driver file open for writing or deletion, such as a loaded or updating driver.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return Evaluate(fs);
        }
        catch (Exception ex)
        {
            // Any failure to open or read, including a missing file or denied access, becomes null
            // so the caller sees no verdict rather than a block.
            Log.Debug($"PE headers of {path} unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>Stream overload; the stream is left open.</summary>
    public static bool? Evaluate(Stream stream)
    {
        try
        {
            // LeaveOpen keeps the caller's stream usable after the reader is disposed.
            using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen);
            var headers = pe.PEHeaders;
            // A file with only COFF headers has no optional header and cannot be judged.
            if (headers.PEHeader == null)
                return null;

            // Alignment below 4096, such as 512, means sections cannot get separate page
            // protections.
            if (headers.PEHeader.SectionAlignment < PageSize)
                return false;

            foreach (var section in headers.SectionHeaders)
            {
                // Casting to uint keeps the high write bit 0x80000000 comparable without a sign
                // issue.
                var c = (uint)section.SectionCharacteristics;
                if ((c & Execute) != 0 && (c & Write) != 0)
                    return false;
            }
            return true;
        }
        catch (BadImageFormatException)
        {
            // Only malformed images map to null here; other exceptions propagate to the caller.
            return null;
        }
    }
}
