using System.Windows.Forms;

namespace CydeLix.App.Tray;

/// <summary>
/// The notification-area icon and its menu. The full menu belongs to the windowed app; a headless
/// profile run gets the minimal one, which can only stop it. UI thread.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private bool _disposed;

    public event Action? OpenRequested;
    public event Action<string>? NavigateRequested;
    public event Action? QuickCleanRequested;
    public event Action? ExitRequested;

    public TrayIcon(System.Drawing.Icon icon, string text, bool full)
    {
        if (full)
        {
            var open = _menu.Items.Add("Open CydeLix", null, (_, _) => OpenRequested?.Invoke());
            open.Font = new System.Drawing.Font(open.Font, System.Drawing.FontStyle.Bold);
            _menu.Items.Add("Quick clean", null, (_, _) => QuickCleanRequested?.Invoke());
            _menu.Items.Add("Settings", null, (_, _) => NavigateRequested?.Invoke("settings"));
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
        }
        else
        {
            _menu.Items.Add("Stop and exit", null, (_, _) => ExitRequested?.Invoke());
        }

        _icon = new NotifyIcon { Icon = icon, ContextMenuStrip = _menu };
        SetText(text);
        // A left click opens the window, as the menu's first item does.
        if (full)
            _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(); };
    }

    public bool Visible
    {
        get => _icon.Visible;
        set => _icon.Visible = value;
    }

    /// <summary>The hover text; Windows accepts at most 127 characters.</summary>
    public void SetText(string text) => _icon.Text = text.Length <= 127 ? text : text[..127];

    public void ShowBalloon(string title, string body, ToolTipIcon icon = ToolTipIcon.Info, int timeoutMs = 5000)
    {
        if (_disposed || !_icon.Visible) return;
        // An empty body shows no balloon at all.
        _icon.ShowBalloonTip(timeoutMs, title, string.IsNullOrEmpty(body) ? " " : body, icon);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
