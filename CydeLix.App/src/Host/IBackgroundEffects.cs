using System.Windows;
using System.Windows.Interop;

namespace CydeLix.App.Host;

/// <summary>
/// Which residency level the app is currently running at. The options
/// control surfaces these as distinct labels so what the user picked is
/// always what is on screen: the window settings are instructions about
/// each level, and this is the level in effect.
/// </summary>
public enum BackgroundLevel
{
    /// <summary>Normal window, fully in normal use.</summary>
    Foreground,

    /// <summary>Window collapsed to a pill but still open in normal use.</summary>
    Minimized,

    /// <summary>Window closed; the app persists as a compact tray tool.</summary>
    Tray
}

/// <summary>
/// The basis of background "liveness". A UI component only pauses when it is
/// hidden or the window is backgrounded, so the app enters one of three levels
/// (<see cref="BackgroundLevel"/>):
/// foreground (the normal window), minimized (the window is collapsed and the app
/// keeps working as a compact pill that is never the full window), and tray
/// (the window is closed and the app persists as a compact tray tool). Each
/// level turns off what has no reason to run there.
/// </summary>
internal interface IBackgroundEffects
{
    /// <summary>
    /// Switches the app to the given level, turning off whatever has no reason to run there;
    /// Foreground is the normal window with everything in use.
    /// </summary>
    void Enter(BackgroundLevel level);
    /// <summary>
    /// Leaves the level last entered, so work that level switched off can resume.
    /// </summary>
    void Leave();
}
