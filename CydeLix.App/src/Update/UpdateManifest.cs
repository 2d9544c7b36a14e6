using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CydeLix.App.Update;

/// <summary>
/// The update manifest: the version, its archive, the archive's size and checksum, and the
/// signature over them. <see cref="Format"/> says what the signature covers:
///
/// Format 1 signs the version, the archive's name, its size and its checksum.
///
/// Format 2 also signs the SHA-256 of the release notes, so the notes shown before the reader
/// accepts are exactly the ones that were signed; see <see cref="NotesAreSigned"/>.
/// </summary>
internal sealed record UpdateManifest(
    string Version,       // "1.5.92" — the release's version
    string File,          // the archive's file name; its URL follows from the version and this name
    long Bytes,           // the archive's exact size
    string Sha256,        // its checksum — part of the signed payload
    string Signature,     // binds the rest, to the CydeLix update key; "" = unsigned
    string SignatureAlgorithm,
    string KeyId,
    string? Released,
    string? Notes,         // shown to the reader before they accept. A JSON array of lines
    //                         (as the release workflow writes it) or one multi-line string
    int Format = 1,        // what the signature covers; see UpdateVerifier

    //                      Format 2: the notes' SHA-256 (their UTF-8 encoding), signed as
    //                      part of the payload
    string? NotesSha256 = null)
{
    /// <summary>
    /// Caps the raw manifest text before parsing, so an oversized response is refused without
    /// building a JSON document for it.
    /// </summary>
    public const int MaxManifestChars = 65_536;
    /// <summary>
    /// Longer notes are cut to this many characters and end in "..."; the cut happens after the
    /// control characters are removed.
    /// </summary>
    public const int MaxNotesChars = 2_000;

    /// <summary>
    /// The exact text that is signed, recomposed from the parsed fields: the version, the file name,
    /// the size in invariant digits and the lower-cased checksum, one per line after a header line.
    ///
    /// Format 2 extends it with the notes' hash under its own header ("CydeLix-update-v2"),
    /// so a hash grafted into a manifest that doesn't speak format 2 is checked as format 1,
    /// where it isn't in the bytes.
    /// </summary>
    public string CanonicalPayload()
        => Format == 2
            ? CanonicalPayloadV2Of(Version, File, Bytes, Sha256, NotesSha256 ?? "")
            : CanonicalPayloadOf(Version, File, Bytes, Sha256);

    /// <summary>
    /// The fields are joined with '\n' and there is no trailing newline. The size uses invariant
    /// digits and the checksum is lower-cased, so the signed bytes are the same whatever the
    /// machine's culture or the manifest's hex case. Any change here breaks every existing
    /// signature.
    /// </summary>
    public static string CanonicalPayloadOf(string version, string file, long bytes, string sha256)
        => string.Join('\n', "CydeLix-update-v1", version, file,
            bytes.ToString(CultureInfo.InvariantCulture), sha256.ToLowerInvariant());

    /// <summary>
    /// This is the same layout as format 1 with the notes hash added as a sixth line under its own
    /// header. An empty hash still adds an empty last line.
    /// </summary>
    public static string CanonicalPayloadV2Of(string version, string file, long bytes, string sha256, string notesSha256)
        => string.Join('\n', "CydeLix-update-v2", version, file,
            bytes.ToString(CultureInfo.InvariantCulture), sha256.ToLowerInvariant(), notesSha256.ToLowerInvariant());

    /// <summary>The SHA-256 of a notes TEXT, the way the signer hashed them (UTF-8).</summary>
    public static string HashNotes(string notes)
        => string.IsNullOrEmpty(notes)
            ? ""
            : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(notes))).ToLowerInvariant();

    /// <summary>
    /// Whether these notes are covered by the signature: only in a format-2 manifest, and only
    /// when they hash to the signed value.
    /// </summary>
    public bool NotesAreSigned
        => Format == 2
           && !string.IsNullOrEmpty(Notes)
           && string.Equals(HashNotes(Notes), NotesSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the manifest with limits on its size and nesting depth. Empty, oversized or
    /// invalid JSON, or a missing version, file name, checksum or size, is an UpdateException.
    /// </summary>
    public static UpdateManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new UpdateException("The update information is empty.");
        }

        if (json.Length > MaxManifestChars)
        {
            throw new UpdateException("The update information is too large.");
        }

        try
        {
            // A depth of 8 is plenty for this flat object and stops deeply nested input. Trailing
            // commas and comments are accepted so that a hand-edited manifest still parses.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 8,
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new UpdateException("The update information is not a JSON object.");
            }

            var version = Str(root, "version") ?? throw new UpdateException("The update information has no version.");
            var file = Str(root, "file") ?? throw new UpdateException("The update information has no file name.");
            var sha256 = Str(root, "sha256") ?? throw new UpdateException("The update information has no checksum.");
            // "sizeBytes" is accepted when "bytes" is missing. A size that isn't an integer
            // number, or doesn't fit in a long, counts as missing.
            var bytes = Long(root, "bytes") ?? Long(root, "sizeBytes")
                ?? throw new UpdateException("The update information has no size.");

            // Whitespace is trimmed here, before the payload is recomposed. A manifest signed over
            // untrimmed values would therefore fail to verify.
            return new UpdateManifest(
                Version: version.Trim(),
                File: file.Trim(),
                Bytes: bytes,
                Sha256: sha256.Trim(),
                Signature: (Str(root, "signature") ?? "").Trim(),
                SignatureAlgorithm: (Str(root, "signatureAlgorithm") ?? "").Trim(),
                KeyId: (Str(root, "keyId") ?? "").Trim(),
                Released: Str(root, "released"),
                Notes: ReadNotes(root),
                Format: (int)Math.Clamp(Long(root, "signedFormat") ?? 1, 0, 1000),
                NotesSha256: Str(root, "notesSha256")?.Trim());
        }
        catch (JsonException ex)
        {
            throw new UpdateException("The update information is not valid JSON.", ex);
        }
    }

    /// <summary>
    /// A property of the wrong JSON type reads as absent, not as an error.
    /// </summary>
    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static long? Long(JsonElement o, string name)
        => o.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : null;

    /// <summary>Notes are shown to a human before they confirm; control characters other than tabs and line feeds go first.</summary>
    private static string? ReadNotes(JsonElement o)
    {
        if (!o.TryGetProperty("notes", out var el))
        {
            return null;
        }

        // In an array, entries that aren't strings are skipped silently. Any other kind, including
        // null, means there are no notes.
        string? raw = el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Array => string.Join('\n', el.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())),
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Filtering comes before the cut, so the length limit counts only the characters that are
        // actually shown. The "..." is added after the signed text, which means HashNotes of
        // truncated notes no longer matches.
        raw = new string(raw.Where(c => c is '\t' or '\n' || !char.IsControl(c)).ToArray()).Trim();
        return raw.Length <= MaxNotesChars ? raw : raw[..MaxNotesChars].TrimEnd() + "...";
    }
}
