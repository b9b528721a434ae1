/*
 * Headless UI tests that drive a CommanderWindow through key presses, clicks and drag events, then
 * check the panes' view models, status text, titles and menus. Each test opens a window on a fresh
 * tree from Tree and closes it at the end. The expected rows assume that tree holds folders a and
 * b, a three-byte c.txt, a hidden .dot and a/deep/y.txt. Copies, moves and thumbnails finish
 * asynchronously, so those tests wait with Until before asserting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Welnovo.Commander.Views;
using Welnovo.UI.Services;
using Welnovo.UI.ViewModels;
using Xunit;
using static Welnovo.Commander.Tests.TestApp;

namespace Welnovo.Commander.Tests;

public sealed class CommanderWindowTests
{
    /// <summary>
    /// Translates a point four pixels inside the control into window coordinates, because the
    /// headless mouse events take window points. RunJobs then drains the dispatcher so the click's
    /// handlers have run before the caller asserts.
    /// </summary>
    private static void Click(Window w, Control control)
    {
        var at = control.TranslatePoint(new Point(4, 4), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static string[] Names(LocalBrowserViewModel vm) => vm.Entries.Select(e => e.Name).ToArray();

    [AvaloniaFact]
    public void Opens_BothPanesOnTheStartFolder_FoldersFirst()
    {
        var root = Tree();
        var w = Open(root);
        Assert.Equal(root, w.Left.CurrentPath);
        Assert.Equal(root, w.Right.CurrentPath);
        Assert.Equal(["..", "a", "b", "c.txt"], Names(w.Left));
        Assert.Equal("Welnovo Commander — " + Path.GetFileName(root), w.Title);
        // Four rows but three items: the ".." row is not counted.
        Assert.Equal("3 items", w.StatusText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public void Browse_EnterOpensAFolderAndBackspaceComesBack()
    {
        var root = Tree();
        var w = Open(root);
        Select(w.Left, "a");
        Press(w, Key.Enter);
        Assert.Equal(Path.Combine(root, "a"), w.Left.CurrentPath);
        Assert.Equal(w.Left.CurrentPath, w.LeftPathBox.Text);
        Assert.Equal("Welnovo Commander — a", w.Title);
        Press(w, Key.Back);
        Assert.Equal(root, w.Left.CurrentPath);
        // Show selects the row whose FullPath equals the folder just left, so coming back from a
        // lands on a.
        Assert.Equal("a", w.Left.SelectedEntry?.Name);
        w.Close();
    }

    [AvaloniaFact]
    public void ActivePane_TabAndClickSwitchIt_AndKeysActOnIt()
    {
        var w = Open(Tree());
        // Tab makes the right pane active, so Ctrl+H toggles hidden files there and leaves the
        // left pane alone.
        Press(w, Key.Tab);
        Press(w, Key.H, RawInputModifiers.Control);
        Assert.True(w.Right.ShowHidden);
        Assert.False(w.Left.ShowHidden);
        Assert.True(w.RightDock.Classes.Contains("active"));
        Click(w, w.LeftList);
        Assert.True(w.LeftDock.Classes.Contains("active"));
        w.Close();
    }

    [AvaloniaFact]
    public void Mark_SpaceTogglesTheRowButNotTheParentRow_AndTheStatusCountsThem()
    {
        var w = Open(Tree());
        // The first row selected on open is "..", so this Space must mark nothing.
        Press(w, Key.Space);
        Assert.DoesNotContain(w.Left.Entries, e => e.IsMarked);
        Select(w.Left, "c.txt");
        Press(w, Key.Space);
        Assert.True(w.Left.SelectedEntry!.IsMarked);
        // c.txt holds three bytes, hence 3 B in the marked summary.
        Assert.Equal("1 marked, 3 B", w.StatusText.Text);
        Press(w, Key.Space);
        Assert.False(w.Left.SelectedEntry!.IsMarked);
        w.Close();
    }

    [AvaloniaFact]
    public void QuickSearch_TypedLettersJumpToTheFirstMatchingName()
    {
        var w = Open(Tree());
        w.KeyTextInput("c");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("c.txt", w.Left.SelectedEntry?.Name);
        w.Close();
    }

    [AvaloniaFact]
    public void Filter_NarrowsTheListAndClearShowsAllAgain()
    {
        var w = Open(Tree());
        // The filter is a case-insensitive substring match, so C.T keeps only c.txt. Rebuild
        // always puts the ".." row back ahead of the filtered rows.
        w.LeftFilterBox.Text = "C.T";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["..", "c.txt"], Names(w.Left));
        Assert.True(w.LeftFilterClear.IsVisible);
        Click(w, w.LeftFilterClear);
        Assert.Equal(["..", "a", "b", "c.txt"], Names(w.Left));
        Assert.False(w.LeftFilterClear.IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void HiddenAndRefresh_CtrlHShowsDotFilesAndChecksTheMenu_CtrlRRereads()
    {
        var root = Tree();
        var w = Open(root);
        Press(w, Key.H, RawInputModifiers.Control);
        Assert.Contains(".dot", Names(w.Left));
        var item = NativeMenu.GetMenu(w)!.Items.OfType<NativeMenuItem>().SelectMany(m => m.Menu!.Items.OfType<NativeMenuItem>())
            .Single(i => i.Header == "Show Hidden Files");
        Assert.True(item.IsChecked);
        File.WriteAllText(Path.Combine(root, "new.txt"), "");
        // The new file is looked for in the right pane while the left one is active, so Ctrl+R is
        // expected to reread that pane too.
        Press(w, Key.R, RawInputModifiers.Control);
        Assert.Contains("new.txt", Names(w.Right));
        w.Close();
    }

    [AvaloniaFact]
    public void Sort_HeaderClickSortsAndAgainReverses_FoldersStayFirst()
    {
        var root = Tree();
        // big.txt is 100 bytes against c.txt's 3. Ascending by size: folders a and b both have
        // size 0 and fall back to name order, then c.txt (3), then big.txt (100). The second click
        // negates every comparison except folders-first, giving b, a, big.txt, c.txt.
        File.WriteAllText(Path.Combine(root, "big.txt"), new string('z', 100));
        var w = Open(root);
        Click(w, w.LeftSizeHeader);
        Assert.Equal(["..", "a", "b", "c.txt", "big.txt"], Names(w.Left));
        Assert.Equal("Size ↑", w.LeftSizeHeader.Content);
        Click(w, w.LeftSizeHeader);
        Assert.Equal(["..", "b", "a", "big.txt", "c.txt"], Names(w.Left));
        Assert.Equal("Size ↓", w.LeftSizeHeader.Content);
        Assert.Equal("Name", w.LeftNameHeader.Content);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Thumbnails_ModeLoadsASmallPictureOfAPng()
    {
        var root = Tree();
        await File.WriteAllBytesAsync(Path.Combine(root, "dot.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // Ctrl+Shift+F1 switches to thumbnails and Ctrl+F2 switches back to details. The PNG's
        // thumbnail loads in the background, so the test waits for it.
        var w = Open(root);
        Press(w, Key.F1, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal(PaneViewMode.Thumbnails, w.Left.ViewMode);
        await Until(() => w.Left.Entries.Single(e => e.Name == "dot.png").Thumbnail is not null);
        Press(w, Key.F2, RawInputModifiers.Control);
        Assert.Equal(PaneViewMode.Details, w.Left.ViewMode);
        w.Close();
    }

    [AvaloniaFact]
    public async Task CopyAndMove_F5CopiesAndF6MovesIntoTheOtherPane()
    {
        var src = Tree();
        var dst = Directory.CreateTempSubdirectory("welnovo-dst").FullName;
        var w = Open(src);
        // With the right pane inside a/deep, copying a there would put the folder inside itself.
        // F5 must therefore refuse with the status message and create nothing.
        w.Right.Navigate(Path.Combine(src, "a", "deep"));
        Select(w.Left, "a");
        Press(w, Key.F5);
        Assert.Equal("A folder can't go into itself or its own subfolder.", w.StatusText.Text);
        Assert.False(Directory.Exists(Path.Combine(src, "a", "deep", "a")));

        // The read-only path box doesn't keep the keys once clicked.
        w.Right.Navigate(dst);
        // Focus moves to the path box, yet the following F5 must still reach the window. It copies
        // a with its whole subtree and leaves the source in place.
        Click(w, w.LeftPathBox);
        Press(w, Key.F5);
        await Until(() => File.Exists(Path.Combine(dst, "a", "deep", "y.txt")));
        Assert.True(Directory.Exists(Path.Combine(src, "a")));
        await Until(() => w.StatusText.Text?.EndsWith("done") == true);

        Select(w.Left, "c.txt");
        // Insert marks the selected row. With c.txt and b marked, F6 moves both to the other pane.
        Press(w, Key.Insert);
        Select(w.Left, "b");
        Press(w, Key.Insert);
        Press(w, Key.F6);
        await Until(() => !File.Exists(Path.Combine(src, "c.txt")) && !Directory.Exists(Path.Combine(src, "b")));
        Assert.Equal("ccc", File.ReadAllText(Path.Combine(dst, "c.txt")));
        Assert.True(Directory.Exists(Path.Combine(dst, "b")));
        // The moved file appears in the right pane only after that pane rereads its folder, hence
        // the wait.
        await Until(() => w.Right.Entries.Any(e => e.Name == "c.txt"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Drop_RowsDroppedOnTheOtherDockAreCopiedThere()
    {
        var src = Tree();
        var dst = Directory.CreateTempSubdirectory("welnovo-drop").FullName;
        var w = Open(src);
        w.Right.Navigate(dst);
        var data = new DataTransfer();
        // The drag payload is a source path under CommanderWindow.DragFormat. Enter, over and drop
        // at a point inside the right list make the drop land on that dock.
        data.Add(DataTransferItem.Create(CommanderWindow.DragFormat, w.Left.Entries.Single(e => e.Name == "c.txt").FullPath));
        var onRight = w.RightList.TranslatePoint(new Point(50, 50), w)!.Value;
        w.DragDrop(onRight, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        w.DragDrop(onRight, RawDragEventType.DragOver, data, DragDropEffects.Copy);
        w.DragDrop(onRight, RawDragEventType.Drop, data, DragDropEffects.Copy);
        await Until(() => File.Exists(Path.Combine(dst, "c.txt")));
        w.Close();
    }

    [AvaloniaFact]
    public void Remember_ClosingSavesFoldersPrefsAndActivePane_TheNextStartRestoresThem()
    {
        var root = Tree();
        var w = Open(root);
        Select(w.Left, "a");
        Press(w, Key.Enter);
        Press(w, Key.Tab);
        Press(w, Key.F1, RawInputModifiers.Control | RawInputModifiers.Shift);
        // A first click on Date sorts ascending, since SortBy reverses only when the same column
        // is clicked again.
        Click(w, w.RightDateHeader);
        w.RightFilterBox.Text = "txt";
        Dispatcher.UIThread.RunJobs();
        w.Close();

        // No start folder is passed, so both panes, the active side and the prefs must come from
        // what the close just saved.
        var again = Open(null, keepState: true);
        Assert.Equal(Path.Combine(root, "a"), again.Left.CurrentPath);
        Assert.Equal(root, again.Right.CurrentPath);
        Assert.True(again.RightDock.Classes.Contains("active"));
        Assert.Equal(PaneViewMode.Thumbnails, again.Right.ViewMode);
        Assert.Equal(PaneSortColumn.Date, again.Right.SortColumn);
        Assert.Equal("txt", again.RightFilterBox.Text);
        // The restored filter txt leaves only c.txt, and .dot stays out because hidden files were
        // never shown.
        Assert.Equal(["..", "c.txt"], Names(again.Right));
        again.Close();
    }

    [AvaloniaFact]
    public void MoreWindows_CtrlNOpensASecondWindowWhoseTitleCarriesItsNumber()
    {
        var root = Tree();
        var w = Open(root);
        Press(w, Key.N, RawInputModifiers.Control);
        var second = WindowManager.Open.OfType<CommanderWindow>().Single(x => x != w);
        // Once a second window exists, each title carries its number, the first window's included.
        Assert.Equal("Welnovo Commander 2 — " + Path.GetFileName(root), second.Title);
        Assert.Equal("Welnovo Commander 1 — " + Path.GetFileName(root), w.Title);
        second.Close();
        w.Close();
    }

    [AvaloniaFact]
    public void FolderAccess_OutsideTheSandboxTheResetItemAndItsSeparatorAreGone()
    {
        var w = Open(Tree());
        var file = NativeMenu.GetMenu(w)!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "File").Menu!;
        Assert.DoesNotContain(file.Items, i => i is NativeMenuItem { Header: "Reset Folder Access…" });
        // Besides the reset item being absent, the menu must not end on a separator left over from
        // it.
        Assert.IsNotType<NativeMenuItemSeparator>(file.Items.Last());
        Assert.False(w.ShowFolderAccess);
        w.Close();
    }
}
