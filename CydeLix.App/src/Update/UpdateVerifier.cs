using System.Security.Cryptography;
using System.Text;

namespace CydeLix.App.Update;

/// <summary>
/// Verifies update manifests against embedded public keys.
/// </summary>
internal static class UpdateTrust
{
    /// <summary>Algorithm the manifests are signed with.</summary>
    public const string Algorithm = "ecdsa-p256-sha256";

    /// <summary>
    /// Identifier of the signing key pair named by <see cref="PublicKeyBase64"/>.
    /// </summary>
    public const string KeyId = "cc-090b5061";

    /// <summary>
    /// DER SubjectPublicKeyInfo for the P-256 key.
    /// </summary>
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPbmVdnggVQZMsd96uYEwXa/FlavcJod8cUzdsZXCyIcFF6bjku+st4kU0GLf2yuKjjQ4Yr/cq9rsA+CvBkixzg==";

    /// <summary>
    /// Backup public keys the client also trusts, reserving the ability to
    /// rotate signing to a second key pair without shipping a new build.
    /// </summary>
    public static readonly IReadOnlyList<(string KeyId, string PublicKeyBase64)> BackupKeys =
    [
        ("cc-7dda1d7f", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZg+vw2wfxNlz8o+SMD/JNaVSzJ17LgL8qV8FzARUFDSZZgvK+TwbS2LR3CkAJP6QGE2I0W0EbceEuFNC76PTNA=="),
    ];

    /// <summary>Verifier holding every embedded trusted key.</summary>
    public static UpdateVerifier Default { get; } = new(
        [(KeyId, PublicKeyBase64), .. BackupKeys]);
}

/// <summary>Verifies update manifests against a set of embedded public keys.</summary>
internal sealed class UpdateVerifier
{
    /// <summary>Id used in new signatures (the first embedded key).</summary>
    public string KeyId { get; }

    /// <summary>Verifier trusting a single key pair.</summary>
    public UpdateVerifier(string publicKeyBase64, string keyId)
        : this([(keyId, publicKeyBase64)])
    {
    }

    /// <summary>
    /// Ordinal keys, so key ids must match the manifest's exactly; a repeated id in the constructor
    /// list keeps the later key.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    /// <summary>Verifier that accepts any of several embedded key pairs.</summary>
    /// <param name="keys">(KeyId, DER SubjectPublicKeyInfo, Base64), non-empty.</param>
    public UpdateVerifier(
        IReadOnlyList<(string KeyId, string PublicKeyBase64)> keys)
    {
        if (keys.Count == 0)
        {
            throw new ArgumentException("At least one trusted key is required.", nameof(keys));
        }

        foreach (var (keyId, spkiBase64) in keys)
        {
            _keys[keyId] = Convert.FromBase64String(spkiBase64);
        }

        // The first entry is the primary key used by VerifyPayload without a key id.
        KeyId = keys[0].KeyId;
    }

    /// <summary>True when the manifest is signed by a trusted private key.</summary>
    public bool Verify(UpdateManifest manifest)
    {
        try
        {
            if (!string.Equals(manifest.SignatureAlgorithm, UpdateTrust.Algorithm, StringComparison.Ordinal))
            {
                return false;
            }

            // Only formats 1 and 2 are accepted; others fail before any key lookup.
            if (manifest.Format is < 1 or > 2)
            {
                return false;
            }

            if (!_keys.TryGetValue(manifest.KeyId, out var spki))
            {
                return false;
            }

            return VerifyPayload(manifest.CanonicalPayload(), manifest.Signature, spki);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Verifies an arbitrary canonical payload against the primary key.</summary>
    public bool VerifyPayload(string payload, string signatureBase64)
    {
        // Throws KeyNotFoundException never here, since the constructor always stores the primary
        // id; only the primary key is tried.
        return VerifyPayload(payload, signatureBase64, _keys[KeyId]);
    }

    private static bool VerifyPayload(string payload, string signatureBase64, byte[] spki)
    {
        try
        {
            var sig = Convert.FromBase64String(signatureBase64);
            // 64 bytes is the fixed r||s form for P-256; DER-encoded signatures are rejected.
            if (sig.Length != 64)
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);

            // UTF-8 without a byte order mark, so the signed bytes match exactly.
            var data = new UTF8Encoding(false).GetBytes(payload);
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }
}
