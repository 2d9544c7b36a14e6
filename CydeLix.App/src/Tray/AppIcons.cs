using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CydeLix.Core.Logging;

namespace CydeLix.App.Tray;

/// <summary>
/// The app's icon, as the tray wants it and as a window wants it.
/// Everything here is read from the embedded <c>.ico</c>, so the tray and
/// every window show one picture.
/// </summary>
internal static class AppIcons
{
    private const string ResourceUri = "pack://application:,,,/Assets/cydelix.ico";

    /// <summary>
    /// Loaded once on first use; a failed load is cached as null and not retried.
    /// </summary>
    private static readonly System.Lazy<byte[]?> IcoBytes = new(LoadIcoBytes);

    /// <summary>The icon the notification area shows, sized by the OS.</summary>
    public static System.Drawing.Icon TrayIcon()
    {
        var bytes = IcoBytes.Value;
        if (bytes != null)
        {
            try
            {
                using var stream = new MemoryStream(bytes);

                // Select by the OS small-icon metric.
                var size = System.Windows.Forms.SystemInformation.SmallIconSize;
                // A zero metric falls back to 16x16 so the constructor gets a usable size.
                return new System.Drawing.Icon(stream, size.Width > 0 ? size : new System.Drawing.Size(16, 16));
            }
            catch (System.Exception ex)
            {
                Log.Warn("Embedded icon could not be decoded: " + ex.Message);
            }
        }

        // A clone, so callers may dispose what they get without disposing the shared system icon.
        return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
    }

    /// <summary>
    /// The app's embedded icon as a frame for window title bars and
    /// taskbar buttons.
    /// </summary>
    public static BitmapFrame? WindowIcon()
    {
        var bytes = IcoBytes.Value;
        if (bytes is null) return null;
        try
        {
            // OnLoad decodes the stream fully now, so the unreferenced MemoryStream is not needed
            // afterwards.
            return BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }
        catch (System.Exception ex)
        {
            Log.Warn("Window icon could not be decoded: " + ex.Message);
            return null;
        }
    }

    private static byte[]? LoadIcoBytes()
    {
        // Copy the resource into an array so no live stream outlives this method.
        try
        {
            var info = Application.GetResourceStream(new System.Uri(ResourceUri, System.UriKind.Absolute));
            // Null means the resource is absent; both icon methods then use their fallbacks.
            if (info is null)
            {
                return null;
            }

            using var stream = info.Stream;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (System.Exception ex)
        {
            Log.Warn("Embedded icon resource not found: " + ex.Message);
            return null;
        }
    }
}
