namespace CydeLix.App.Host;

/// <summary>The shell's folder picker (the Vista-style dialog), owned by the given window.</summary>
internal static class FolderPicker
{
    /// <summary>The chosen folder, or null when the user cancelled. UI thread.</summary>
    public static string? Pick(IntPtr owner, string? title)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = string.IsNullOrWhiteSpace(title) ? "Choose a folder" : title,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        var result = owner == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new Owner(owner));
        return result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath)
            ? dialog.SelectedPath
            : null;
    }

    private sealed class Owner(IntPtr handle) : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle => handle;
    }
}
