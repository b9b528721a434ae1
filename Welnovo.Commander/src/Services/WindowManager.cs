/*
 * Keeps a static list of open windows: class handlers registered when the class is first used add
 * each window as it opens and remove it on close, so only windows opened after that are listed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Welnovo.UI.Services;

/// <summary>The app's open windows, tracked through the window opened/closed routed events.</summary>
public static class WindowManager
{
    private static readonly List<Window> OpenWindows = [];

    static WindowManager()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => OpenWindows.Add((Window)s!), RoutingStrategies.Direct);
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => OpenWindows.Remove((Window)s!), RoutingStrategies.Direct);
    }

    public static IReadOnlyList<Window> Open => OpenWindows;
}
