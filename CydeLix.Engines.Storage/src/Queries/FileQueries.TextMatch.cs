namespace CydeLix.Engines.Storage.Queries;

internal static partial class FileQueries
{
    /// <summary>
    /// The comparison is ordinal and ignores case, so matching never depends on the current
    /// culture.
    /// </summary>
    private static bool ContainsIgnoreCase(ReadOnlySpan<char> text, string query) =>
        text.Contains(query.AsSpan(), StringComparison.OrdinalIgnoreCase);
}
