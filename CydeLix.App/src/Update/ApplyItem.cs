namespace CydeLix.App.Update;

/// <summary>
/// One top-level name in the update payload: whether it is a folder, whether the install folder
/// already has an item of that name (it then goes to the backup first), and whether it is skipped
/// because that existing item was not installed by CydeLix.
/// </summary>
internal sealed record ApplyItem(string Name, bool IsDirectory, bool ExistsInTarget, bool Skip);
