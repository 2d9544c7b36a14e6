namespace CydeLix.App.Bridge;

/// <summary>Window-management actions the UI may request.</summary>
public enum WindowAction
{
    /// <summary>Minimize to the taskbar.</summary>
    Minimize,

    /// <summary>Maximize.</summary>
    Maximize,

    /// <summary>Restore from minimized/maximized to normal.</summary>
    Restore,

    /// <summary>Toggle between normal and maximized.</summary>
    ToggleMaximize,

    /// <summary>Close the window.</summary>
    Close,

    /// <summary>Hide to the tray.</summary>
    HideToTray,

    /// <summary>Begins dragging the window.</summary>
    DragMove,
}
