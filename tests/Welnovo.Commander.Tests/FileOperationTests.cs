/*
 * Headless tests of the file operations a Commander window starts from the keyboard: rename, pack
 * and extract in three archive formats, the pack dialog's name handling and the properties
 * dialog's mode change. Each test opens a window on a fresh temporary tree and waits for
 * asynchronous results before asserting.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Welnovo.Commander.Services;
using Welnovo.Commander.Views;
using Welnovo.UI.Services;
using Xunit;
using static Welnovo.Commander.Tests.TestApp;

namespace Welnovo.Commander.Tests;

public sealed class FileOperationTests
{
    [AvaloniaFact]
    public async Task Rename_ShiftF6AsksForTheNameRenamesAndKeepsItSelected()
    {
        var root = Tree();
        var w = Open(root);
        Select(w.Left, "c.txt");
        Press(w, Key.F6, RawInputModifiers.Shift);
        // The prompt is expected to offer the current name, c.txt, before renamed.txt is entered.
        // The renamed row must then be the selected one.
        Assert.Equal("c.txt", await AnswerPrompt("renamed.txt"));
        await Until(() => w.Left.SelectedEntry?.Name == "renamed.txt");
        Assert.False(File.Exists(Path.Combine(root, "c.txt")));
        w.Close();
    }

    [AvaloniaFact]
    public async Task PackAndExtract_EachFormatPacksIntoTheOtherPaneAndExtractsTheSameTree()
    {
        // Each format gets its own fresh tree and temporary folders, so one round's output can't
        // reach the next.
        foreach (var radio in new[] { "ZipRadio", "TarGzRadio", "TarBz2Radio" })
        {
            var src = Tree();
            var packed = Directory.CreateTempSubdirectory("welnovo-packed").FullName;
            var back = Directory.CreateTempSubdirectory("welnovo-back").FullName;
            var w = Open(src);
            w.Right.Navigate(packed);
            // Only a and c.txt are marked, so the extracted tree must lack b.
            foreach (var e in w.Left.Entries.Where(e => e.Name is "a" or "c.txt")) e.IsMarked = true;
            Press(w, Key.F5, RawInputModifiers.Alt);
            var pack = (PackDialog)await Dialog(x => x is PackDialog);
            // The archive name is expected to default to the source folder's name.
            Assert.Equal(Path.GetFileName(src), pack.NameBox.Text);
            pack.NameBox.Text = "bundle";
            pack.FindControl<RadioButton>(radio)!.IsChecked = true;
            Press(pack, Key.Enter);
            await Until(() => w.Right.Entries.Any(e => e.Name.StartsWith("bundle.")));

            w.Left.Navigate(back);
            // Tab makes the right pane, which holds the archive, active. Alt+F9 then extracts into
            // the other pane, now the empty back folder.
            Press(w, Key.Tab);
            w.Right.SelectedEntry = w.Right.Entries.Single(e => e.Name.StartsWith("bundle."));
            Press(w, Key.F9, RawInputModifiers.Alt);
            await Until(() => w.StatusText.Text?.StartsWith("Extract") == true && w.StatusText.Text.EndsWith("done"));
            Assert.True(File.Exists(Path.Combine(back, "a", "deep", "y.txt")));
            Assert.Equal("x", File.ReadAllText(Path.Combine(back, "a", "x.txt")));
            Assert.Equal("ccc", File.ReadAllText(Path.Combine(back, "c.txt")));
            Assert.False(Directory.Exists(Path.Combine(back, "b")));
            w.Close();
        }
    }

    [AvaloniaFact]
    public void Extract_OfAFileThatIsNoArchiveOnlySaysSo()
    {
        var w = Open(Tree());
        Select(w.Left, "c.txt");
        // c.txt is no archive, so Alt+F9 only reports that in the status line.
        Press(w, Key.F9, RawInputModifiers.Alt);
        Assert.StartsWith("Extract needs", w.StatusText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task PackDialog_StripsATypedSuffixAndStaysOpenOnAnEmptyName()
    {
        var owner = Open(Tree());
        var dialog = new PackDialog("logs.tar.gz");
        var result = dialog.ShowDialog<PackResult?>(owner);
        Dispatcher.UIThread.RunJobs();
        // The .tar.gz suffix of the given name is stripped from the box.
        Assert.Equal("logs", dialog.NameBox.Text);
        // A name of only spaces must keep the dialog open.
        dialog.NameBox.Text = "  ";
        Press(dialog, Key.Enter);
        Assert.False(result.IsCompleted);
        dialog.NameBox.Text = "data.tgz";
        dialog.TarBz2Radio.IsChecked = true;
        Press(dialog, Key.Enter);
        // The typed .tgz suffix is dropped, and the chosen format's .tar.bz2 is appended.
        Assert.Equal(new PackResult("data.tar.bz2", ArchiveFormat.TarBz2), await result);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Properties_AltEnterShowsTheFileAndApplyChangesItsMode()
    {
        var root = Tree();
        var file = Path.Combine(root, "c.txt");
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var w = Open(root);
        Select(w.Left, "c.txt");
        Press(w, Key.Enter, RawInputModifiers.Alt);
        var props = (PropertiesDialog)await Dialog(x => x is PropertiesDialog);
        Assert.Equal("c.txt", props.NameVal.Text);
        // User read and write give 4 + 2 = 6 for the owner and nothing for group and others, hence
        // 600.
        Assert.Equal("Octal: 600", props.OctalText.Text);
        props.OX.IsChecked = true;
        props.GR.IsChecked = true;
        props.ApplyBtn.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // After the two boxes are checked, the expected mode is 740: owner read, write and
        // execute, plus group read.
        await Until(() => File.GetUnixFileMode(file) == (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead));
        w.Close();
    }
}
