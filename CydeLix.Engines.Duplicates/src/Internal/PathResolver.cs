namespace CydeLix.Engines.Duplicates.Internal;

internal static class PathResolver
{
    /// <summary>
    /// The folder a linked directory (symbolic link or junction) finally points at; the path as
    /// given when it is no link or its target cannot be read.
    /// </summary>
    public static string ResolveDirectory(string path)
    {
        try
        {
            return new DirectoryInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return path;
        }
    }
}
