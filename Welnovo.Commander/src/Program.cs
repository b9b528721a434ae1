using Avalonia;
using Welnovo.Commander.Views;

namespace Welnovo.Commander;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The first argument is a folder to open both panes in.
        if (args.Length > 0) CommanderWindow.StartPath = args[0];
        // macOS shows the native menu bar; elsewhere the window carries its own menu.
        CommanderWindow.PreferInWindowMenu = !OperatingSystem.IsMacOS();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
