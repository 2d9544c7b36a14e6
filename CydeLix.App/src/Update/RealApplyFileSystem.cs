using System.IO;

namespace CydeLix.App.Update;

/// <summary>Production wiring: just the file system (version reading lives here too so the
/// apply class stays fully injectable).</summary>
internal sealed class RealApplyFileSystem : IApplyFileSystem
{
    public void Move(string from, string to, bool isDirectory)
    {
        // File.Move and Directory.Move do not create a missing parent folder, for example a new
        // backup folder.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (isDirectory) Directory.Move(from, to);
        else File.Move(from, to);
    }

    public void Delete(string path)
    {
        // Directories are checked first because File.Exists is false for a directory. A missing
        // path is simply skipped.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        else if (File.Exists(path)) File.Delete(path);
    }

    public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public string ExeVersion(string exePath) => UpdateStaging.ExeVersion(exePath);
}
