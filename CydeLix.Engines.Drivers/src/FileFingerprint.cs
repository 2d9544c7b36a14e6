namespace CydeLix.Engines.Drivers;

/// <summary>
/// What the vulnerable-driver catalogue matches one driver file on: its name on disk, the numeric
/// file version and name strings of its version resource, the TBS hashes of the certificates that
/// signed it (null for an unsigned or catalog-signed file) and the signature verdict.
/// </summary>
internal sealed record FileFingerprint(
    string FileName,
    Version? Version,
    string? InternalName,
    string? ProductName,
    string? Description,
    string? RootHash,
    string? LeafHash,
    DriverSignature Signature,
    string? Signer);
