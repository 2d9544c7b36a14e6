
namespace CydeLix.Core.Ignore;

public static partial class IgnoreListExtensions
{
  /// <summary>True when something on the ignore list lives inside <paramref name="directory"/>.</summary>
  public static bool ContainsProtectedPath(this IIgnoreList list, string directory)
  {
    if (list is IgnoreList concrete)
    {
      // Blank input gives false before ContainsProtectedPathFast can prepare an empty path.
      return !string.IsNullOrWhiteSpace(directory) && concrete.ContainsProtectedPathFast(directory);
    }

    // Any other implementation (tests, custom doubles): answer element-wise.
    string dir = IgnorePaths.ToKey(IgnorePaths.Normalize(directory));
    // An empty key after normalizing matches nothing, so a blank directory never counts as
    // containing everything.
    if (dir.Length == 0)
    {
      return false;
    }

    // The trailing separator keeps "C:\foo" from matching "C:\foobar", and excludes an entry equal
    // to the directory itself.
    string prefix = dir + "\\";
    foreach (IgnoreEntry e in list.Entries)
    {
      if (e.Kind == IgnoreKind.Path &&
          IgnorePaths.ToKey(IgnorePaths.Normalize(e.Value)).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Unchecked while the list file cannot be read, Protected when an entry lies strictly inside the
  /// directory, else Clear.
  /// </summary>
  public static IgnoreInside CheckInside(this IIgnoreList list, string directory)
  {
    if (list is IgnoreList { LoadError: not null }) return IgnoreInside.Unchecked;
    return list.ContainsProtectedPath(directory) ? IgnoreInside.Protected : IgnoreInside.Clear;
  }

  /// <summary>
  /// The user-facing wording for a directory the scanner declined to use because of the ignore list,
  /// or null when the ignore list is no reason to skip it.
  /// </summary>
  public static string? InsideRefusal(this IIgnoreList list, string directory) =>
    CheckInside(list, directory) switch
    {
      IgnoreInside.Protected => "Skipped: it contains something on your ignore list.",
      IgnoreInside.Unchecked => "Skipped: it could not be checked against your ignore list.",
      _ => null,
    };
}
