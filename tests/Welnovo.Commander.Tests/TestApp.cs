using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Welnovo.Commander;
using Welnovo.Commander.Services;
using Welnovo.Commander.Tests;
using Welnovo.Commander.Views;
using Welnovo.UI.Services;
using Welnovo.UI.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace Welnovo.Commander.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The state file and the panes' default folder live under a temp HOME.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("welnovo-home").FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>A fresh Commander window, alone and (unless kept) without the last run's state.</summary>
    public static CommanderWindow Open(string? startPath, bool keepState = false)
    {
        foreach (var open in WindowManager.Open.ToList()) open.Close();
        if (!keepState && File.Exists(CommanderState.FilePath)) File.Delete(CommanderState.FilePath);
        CommanderWindow.StartPath = startPath;
        var window = new CommanderWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>A temp folder: a/x.txt, a/deep/y.txt, b/, c.txt, .dot</summary>
    public static string Tree()
    {
        var root = Directory.CreateTempSubdirectory("welnovo-pane").FullName;
        Directory.CreateDirectory(Path.Combine(root, "a", "deep"));
        Directory.CreateDirectory(Path.Combine(root, "b"));
        File.WriteAllText(Path.Combine(root, "a", "x.txt"), "x");
        File.WriteAllText(Path.Combine(root, "a", "deep", "y.txt"), "yy");
        File.WriteAllText(Path.Combine(root, "c.txt"), "ccc");
        File.WriteAllText(Path.Combine(root, ".dot"), "");
        return root;
    }

    /// <summary>A key press; no release, since the key may close the window it went to.</summary>
    public static void Press(Window w, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        w.KeyPress(key, modifiers, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    public static void Select(LocalBrowserViewModel vm, string name) => vm.SelectedEntry = vm.Entries.Single(e => e.Name == name);

    /// <summary>The window that a key or job opened, once it is open.</summary>
    public static async Task<Window> Dialog(Func<Window, bool> which)
    {
        await Until(() => WindowManager.Open.Any(which));
        return WindowManager.Open.Single(which);
    }

    /// <summary>Fills in the open prompt (Rename's) and confirms it; returns what it was prefilled with.</summary>
    public static async Task<string?> AnswerPrompt(string text)
    {
        var ask = await Dialog(x => x is not CommanderWindow);
        var box = ask.GetVisualDescendants().OfType<TextBox>().Single();
        var prefilled = box.Text;
        box.Text = text;
        Press(ask, Key.Enter);
        return prefilled;
    }

    /// <summary>Answers the open host-key question with Connect or Cancel.</summary>
    public static async Task AnswerHostKey(bool trust)
    {
        var ask = await Dialog(x => x is not CommanderWindow);
        ask.GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault == trust)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(condition());
    }
}
