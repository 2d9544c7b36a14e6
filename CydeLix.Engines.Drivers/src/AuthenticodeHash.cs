using System.Formats.Asn1;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// The TBS hashes of the certificates behind a driver's embedded Authenticode signature: the leaf
/// that signed the file and the top of the chain the signature carries. Signer rules in Microsoft's
/// vulnerable driver blocklist name certificates by this hash. A catalog-signed file carries no
/// embedded signature and gives (null, null).
/// </summary>
internal static class AuthenticodeHash
{
    /// <summary>WIN_CERT_TYPE_PKCS_SIGNED_DATA.</summary>
    private const ushort PkcsSignedData = 2;

    public static (string? Root, string? Leaf) Compute(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return Compute(fs);
        }
        catch (Exception ex)
        {
            // The hashes only sharpen a catalogue match; without them the lookup falls back on names.
            Log.Debug($"Signing certificates of {path} unreadable: {ex.Message}");
            return (null, null);
        }
    }

    internal static (string? Root, string? Leaf) Compute(Stream stream)
    {
        DirectoryEntry table;
        using (var pe = new PEReader(stream, PEStreamOptions.LeaveOpen))
            table = pe.PEHeaders.PEHeader?.CertificateTableDirectory ?? default;
        if (table.Size <= 8)
            return (null, null);

        // The security directory holds a file offset, not an RVA. Its WIN_CERTIFICATE header is
        // dwLength, wRevision, wCertificateType, then the PKCS#7 blob.
        stream.Position = table.RelativeVirtualAddress;
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        int length = (int)Math.Min(reader.ReadUInt32(), (uint)table.Size);
        reader.ReadUInt16();
        if (reader.ReadUInt16() != PkcsSignedData || length <= 8)
            return (null, null);
        var blob = reader.ReadBytes(length - 8);
        // dwLength counts the padding to an 8-byte boundary; the PKCS#7 value ends before it.
        AsnDecoder.ReadEncodedValue(blob, AsnEncodingRules.BER, out _, out _, out int used);

        var cms = new SignedCms();
        cms.Decode(blob.AsSpan(0, used));
        var leaf = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
        if (leaf is null)
            return (null, null);

        // Walk issuer links through the certificates the signature carries; the bound stops a
        // cycle in a crafted file.
        var root = leaf;
        for (int i = 0; i < 8; i++)
        {
            var issuer = cms.Certificates.Cast<X509Certificate2>().FirstOrDefault(c =>
                c.SubjectName.RawData.AsSpan().SequenceEqual(root.IssuerName.RawData) &&
                !c.RawData.AsSpan().SequenceEqual(root.RawData));
            if (issuer is null)
                break;
            root = issuer;
        }
        return (TbsHash(root), TbsHash(leaf));
    }

    /// <summary>
    /// Hash of the certificate's DER TBSCertificate, with the hash algorithm of the certificate's
    /// own signature, as hex.
    /// </summary>
    internal static string TbsHash(X509Certificate2 cert)
    {
        var tbs = new AsnReader(cert.RawData, AsnEncodingRules.DER).ReadSequence().ReadEncodedValue().ToArray();
        byte[] hash = cert.SignatureAlgorithm.Value switch
        {
            "1.2.840.113549.1.1.5" or "1.3.14.3.2.29" or "1.2.840.10040.4.3" or "1.2.840.10045.4.1" => SHA1.HashData(tbs),
            "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => SHA384.HashData(tbs),
            "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => SHA512.HashData(tbs),
            _ => SHA256.HashData(tbs),
        };
        return Convert.ToHexString(hash);
    }
}
