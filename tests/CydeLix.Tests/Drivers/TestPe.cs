namespace CydeLix.Tests.Drivers;

/// <summary>
/// A minimal PE32+ image: one section with the given alignment and characteristics, and, when a
/// signature blob is given, a WIN_CERTIFICATE at the end named by the security directory.
/// </summary>
internal static class TestPe
{
    public const uint Code = 0x60000020;          // CODE | EXECUTE | READ
    public const uint CodeWritable = 0xE0000020;  // CODE | EXECUTE | READ | WRITE

    public static byte[] Build(uint sectionAlignment = 4096, uint characteristics = Code, byte[]? pkcs7 = null)
    {
        const int fileAlignment = 512, headers = 512, rawSize = 512;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((ushort)0x5A4D);                       // MZ
        ms.Position = 0x3C; w.Write(0x40);             // e_lfanew
        ms.Position = 0x40; w.Write(0x00004550);       // PE\0\0
        w.Write((ushort)0x8664); w.Write((ushort)1);   // machine, sections
        w.Write(0); w.Write(0); w.Write(0);
        w.Write((ushort)240); w.Write((ushort)0x0022); // optional header size, characteristics
        w.Write((ushort)0x20B); w.Write((ushort)0);    // PE32+, linker version
        w.Write(rawSize); w.Write(0); w.Write(0);      // code, initialized, uninitialized sizes
        w.Write(0); w.Write(0);                        // entry point, base of code
        w.Write(0x140000000UL);                        // image base
        w.Write(sectionAlignment); w.Write(fileAlignment);
        w.Write(new byte[12]);                         // OS, image and subsystem versions
        w.Write(0);                                    // Win32VersionValue
        w.Write((uint)(2 * Math.Max(sectionAlignment, fileAlignment))); w.Write(headers);
        w.Write(0); w.Write((ushort)1); w.Write((ushort)0); // checksum, native subsystem, dll characteristics
        w.Write(new byte[32]); w.Write(0); w.Write(16);    // stack/heap sizes, loader flags, directories
        int certOffset = headers + rawSize;
        int certSize = pkcs7 is null ? 0 : (8 + pkcs7.Length + 7) / 8 * 8;
        for (int i = 0; i < 16; i++)
        {
            w.Write(i == 4 && pkcs7 is not null ? certOffset : 0);
            w.Write(i == 4 ? certSize : 0);
        }
        w.Write(".text\0\0\0"u8.ToArray());
        w.Write((uint)rawSize); w.Write(sectionAlignment); w.Write((uint)rawSize); w.Write((uint)headers);
        w.Write(new byte[12]); w.Write(characteristics);
        ms.SetLength(certOffset);
        if (pkcs7 is not null)
        {
            ms.Position = certOffset;
            w.Write(certSize); w.Write((ushort)0x0200); w.Write((ushort)2); w.Write(pkcs7);
            ms.SetLength(certOffset + certSize);
        }
        return ms.ToArray();
    }
}
