using System.IO;

namespace CydeLix.App.Host;

/// <summary>
/// Save-dialog filter + extension derivation for result-file exports.
/// </summary>
internal static class ExportFilters
{
    /// <summary>
    /// Keys match case-insensitively, so "Application/JSON" also hits.
    /// </summary>
    private static readonly Dictionary<string, (string Desc, string Ext)> ByMime = new(StringComparer.OrdinalIgnoreCase)
    {
        ["application/json"] = ("JSON file", "json"),
        ["text/json"] = ("JSON file", "json"),
        ["text/csv"] = ("CSV file", "csv"),
        ["application/csv"] = ("CSV file", "csv"),
        ["text/html"] = ("HTML page", "html"),
        ["application/xhtml+xml"] = ("HTML page", "html"),
        ["text/plain"] = ("Text file", "txt"),
        ["text/markdown"] = ("Markdown file", "md"),
        ["application/xml"] = ("XML file", "xml"),
        ["text/xml"] = ("XML file", "xml"),
        ["text/x-log"] = ("Log file", "log"),
    };

    /// <summary>Returns (dialog filter, default extension, sanitized suggested name).
    /// A recognized MIME picks the filter; otherwise the name's extension does, and
    /// plain text is the last resort. A name without an extension gets the filter's one;
    /// a differing extension is replaced only when the MIME is recognized.</summary>
    public static (string Filter, string DefaultExt, string FileName) Build(string? suggestedName, string? mime)
    {
        // Sanitizing happens first, so the extension is read from the cleaned name.
        var safe = SanitizeFileName(string.IsNullOrWhiteSpace(suggestedName) ? "export" : suggestedName);
        var nameExt = Path.GetExtension(safe).TrimStart('.').ToLowerInvariant();
        // Parameters after ';' are ignored: "text/csv; charset=utf-8" looks up "text/csv".
        var mimeKey = (mime ?? "").Split(';')[0].Trim();

        string desc;
        string ext;
        if (mimeKey.Length > 0 && ByMime.TryGetValue(mimeKey, out var hit))
        {
            (desc, ext) = hit;
        }
        else if (nameExt.Length > 0)
        {
            // Unknown MIME with a named extension: "data.parquet" yields "PARQUET file
            // (*.parquet)".
            desc = nameExt.ToUpperInvariant() + " file";
            ext = nameExt;
        }
        else
        {
            (desc, ext) = ("Text file", "txt");
        }

        if (nameExt.Length == 0)
        {
            // Example: "report" with text/csv becomes "report.csv".
            safe = safe + "." + ext;
        }
        else if (!nameExt.Equals(ext, StringComparison.OrdinalIgnoreCase)
                 && mimeKey.Length > 0 && ByMime.ContainsKey(mimeKey))
        {
            // The caller named the file AND sent a MIME we recognize: keep its stem,
            // normalize the extension. Unknown/absent MIME ⇒ the extension the caller
            // deliberately shipped wins outright.
            safe = Path.ChangeExtension(safe, ext);
        }

        // Produces "CSV file (*.csv)|*.csv|All files (*.*)|*.*".
        var filter = $"{desc} (*.{ext})|*.{ext}|All files (*.*)|*.*";
        return (filter, ext, safe);
    }

    public static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' and leading or trailing dots and spaces are then trimmed,
        // so "..  " collapses to empty.
        var cleaned = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        // A name that is empty after cleaning falls back to "export".
        return cleaned.Length == 0 ? "export" : cleaned;
    }
}
