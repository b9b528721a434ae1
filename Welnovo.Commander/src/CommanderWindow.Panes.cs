/*
 * Turns keys, menu commands, clicks and drags in the two-pane window into navigation, marking and
 * file operations. Long operations (rename, pack, extract, copy, move, download, upload) go
 * through Enqueue into one serial job loop. That loop owns the CancellationTokenSource in _cts,
 * which Escape cancels, and refreshes both panes before showing each outcome. Transfers pick
 * download, upload or a local copy from which pane holds a session. _leftActive, set through
 * SetActive, decides which pane the keys and commands act on. Drags carry full paths in
 * DragFormat, and a drop queues a copy from the opposite pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Welnovo.Commander.Services;
using Welnovo.Connectivity;
using Welnovo.UI.Services;
using Welnovo.UI.ViewModels;

namespace Welnovo.Commander.Views;

// The window's keys, pane plumbing, job queue and drag and drop.
public partial class CommanderWindow {
    const string AppTitle = "Welnovo Commander";
    // Rows dragged between the panes travel as their full paths, one per line.
    internal static readonly DataFormat<string> DragFormat = DataFormat.CreateStringApplicationFormat("welnovo-entries");
    /// <summary>
    /// Compared against lowercased extensions in LoadThumbnails, so "photo.JPG" matches as well.
    /// </summary>
    static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    // Window 2 and up always carry their number; window 1 does while another one is open.
    bool NumberInstances => _no > 1 || WindowManager.Open.OfType<CommanderWindow>().Skip(1).Any();

    /// <summary>
    /// Only an editable text box counts, so a read-only box still lets the window's shortcuts and
    /// quick search through.
    /// </summary>
    bool InTextBox => FocusManager?.GetFocusedElement() is TextBox { IsReadOnly: false };

    protected override void OnOpened(EventArgs e) {
        base.OnOpened(e);
        // The constructor's SetActive ran before the window could take focus.
        SetActive(_leftActive);
    }

    /// <summary>
    /// Exactly one dock carries the "active" class at a time. Focus moves before the status, title
    /// and hidden-files check are refreshed, since all of these read the newly active pane.
    /// </summary>
    void SetActive(bool left) {
        _leftActive = left;
        LeftDock.Classes.Set("active", left);
        RightDock.Classes.Set("active", !left);
        FocusList(ActiveList);
        UpdateSelectionStatus();
        UpdateTitle();
        SyncHiddenCheck();
    }

    static void FocusList(ListBox list) {
        // Focusing the row's container puts keyboard navigation on the selected row. The list
        // itself takes focus when nothing is selected or the row has no container.
        if (list.SelectedItem is { } item && list.ContainerFromItem(item) is { } row) row.Focus();
        else list.Focus();
    }

    void Status(string text) => StatusText.Text = text;

    void UpdateSelectionStatus() {
        // With three rows marked, the status reads "3 marked, " plus their summed size. With none
        // marked, it counts every row except the parent row.
        var marked = ActiveVm.Entries.Where(x => x.IsMarked).ToList();
        Status(marked.Count > 0
            ? $"{marked.Count} marked, {PropertiesDialog.FormatSize(marked.Sum(x => x.Size))}"
            : $"{ActiveVm.Entries.Count(x => !x.IsParent)} items");
    }

    void SyncHiddenCheck() {
        // Found once by header text, only among the items of the top-level menus' submenus, then
        // cached. If it is not found, the lookup repeats on the next call and no check mark
        // changes.
        _hiddenNativeItem ??= NativeMenu.GetMenu(this)?.Items.OfType<NativeMenuItem>()
            .SelectMany(top => top.Menu?.Items.OfType<NativeMenuItem>() ?? [])
            .FirstOrDefault(i => i.Header == "Show Hidden Files");
        if (_hiddenNativeItem is not null) _hiddenNativeItem.IsChecked = ActiveVm.ShowHidden;
    }

    // Keys the focused list or the focus manager would otherwise take: Tab, Space, Insert.
    void OnPreviewKeyDown(object? sender, KeyEventArgs e) {
        // Only a plain Tab switches panes; Shift+Tab and other combinations are left to normal
        // focus handling.
        if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.None) {
            SetActive(!_leftActive);
            e.Handled = true;
            return;
        }
        // Inside an editable box, Space and Insert stay ordinary typing; every other key leaves
        // here for OnKeyDown.
        if (InTextBox || e.Key is not (Key.Space or Key.Insert)) return;
        // The parent row can't be marked, but the key is still marked handled below, so Space
        // never reaches the list.
        if (ActiveVm.SelectedEntry is { IsParent: false } entry) {
            entry.IsMarked = !entry.IsMarked;
            // Insert moves on to the next row, so a run of rows is marked by holding it.
            var next = ActiveVm.Entries.IndexOf(entry) + 1;
            // Marking row 4 of 10 with Insert selects row 5. On the last row the selection stays
            // put.
            if (e.Key == Key.Insert && next < ActiveVm.Entries.Count) ActiveVm.SelectedEntry = ActiveVm.Entries[next];
            UpdateSelectionStatus();
        }
        e.Handled = true;
    }

    /// <summary>
    /// The when-guards require an exact modifier set, so Shift+F5, for example, falls to default
    /// and stays unhandled. Back and Escape act whatever modifiers are held.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e) {
        if (InTextBox) return;
        var mods = e.KeyModifiers;
        switch (e.Key) {
            case Key.Enter when mods == KeyModifiers.None: OpenSelected(); break;
            case Key.Back: GoUp(); break;
            case Key.F5 when mods == KeyModifiers.None: Transfer(move: false); break;
            case Key.F6 when mods == KeyModifiers.None: Transfer(move: true); break;
            case Key.F6 when mods == KeyModifiers.Shift: _ = Rename(); break;
            case Key.F5 when mods == KeyModifiers.Alt: _ = Pack(); break;
            case Key.F9 when mods == KeyModifiers.Alt: Extract(); break;
            case Key.Enter when mods == KeyModifiers.Alt: _ = ShowProperties(); break;
            case Key.R when mods == KeyModifiers.Control: RefreshBoth(); break;
            case Key.H when mods == KeyModifiers.Control: ToggleHiddenActive(); break;
            case Key.F2 when mods == KeyModifiers.Control: ActiveVm.ViewMode = PaneViewMode.Details; break;
            case Key.F1 when mods == (KeyModifiers.Control | KeyModifiers.Shift): ActiveVm.ViewMode = PaneViewMode.Thumbnails; break;
            case Key.N when mods == KeyModifiers.Control: OpenNewWindow(); break;
            case Key.F when mods == KeyModifiers.Control: _ = Connect(); break;
            case Key.F when mods == (KeyModifiers.Control | KeyModifiers.Shift): Disconnect(); break;
            // Cancels only the job that is running; queued jobs still start afterwards with their
            // own token.
            case Key.Escape: _cts?.Cancel(); break;
            default: return;
        }
        e.Handled = true;
    }

    // Quick search: letters typed within a second of each other form one prefix.
    void OnTextInput(object? sender, TextInputEventArgs e) {
        if (InTextBox || string.IsNullOrWhiteSpace(e.Text)) return;
        var now = DateTime.UtcNow;
        // The second is measured from the previous keystroke: "a" at 0 s and "b" at 0.5 s give
        // "ab", while "c" at 2 s starts over with "c".
        _search = now - _searchAt < TimeSpan.FromSeconds(1) ? _search + e.Text : e.Text;
        _searchAt = now;
        // The first row in list order wins, and the parent row is skipped. A miss keeps the
        // selection but still swallows the input.
        var hit = ActiveVm.Entries.FirstOrDefault(x => !x.IsParent && x.Name.StartsWith(_search, StringComparison.OrdinalIgnoreCase));
        if (hit is not null) {
            ActiveVm.SelectedEntry = hit;
            ActiveList.ScrollIntoView(hit);
        }
        e.Handled = true;
    }

    void OnListDoubleTapped(object? sender, TappedEventArgs e) => OpenSelected();

    void OpenSelected() {
        // Only folders open; Enter or a double tap on a file does nothing.
        if (ActiveVm.SelectedEntry is not { IsDirectory: true } dir) return;
        ActiveVm.Navigate(dir.FullPath);
        FocusList(ActiveList);
    }

    void GoUp() {
        // Going up follows the parent row, so where the listing has no parent row, Back does
        // nothing.
        if (ActiveVm.Entries.FirstOrDefault(x => x.IsParent) is not { } up) return;
        ActiveVm.Navigate(up.FullPath);
        FocusList(ActiveList);
    }

    void OpenNewWindow() {
        new CommanderWindow().Show();
        // Every window's title is refreshed, because opening a second window changes whether
        // window 1 shows its number.
        foreach (var w in WindowManager.Open.OfType<CommanderWindow>()) w.UpdateTitle();
    }

    void OnNewWindow(object? s, EventArgs e) => OpenNewWindow();
    void OnToggleHidden(object? s, EventArgs e) => ToggleHiddenActive();
    void OnRefresh(object? s, EventArgs e) => RefreshBoth();
    async void OnConnect(object? s, EventArgs e) => await Connect();
    void OnDisconnect(object? s, EventArgs e) => Disconnect();
    async void OnWebsite(object? s, EventArgs e) => await Launcher.LaunchUriAsync(new Uri(WebsiteUrl));
    async void OnReportBug(object? s, EventArgs e) => await Launcher.LaunchUriAsync(new Uri(ReportBugUrl));

    void OnSortHeader(object? s, RoutedEventArgs e) {
        // Header buttons carry their pane's view model as DataContext and their column in Tag. Any
        // other sender is ignored.
        if (s is not Button { DataContext: LocalBrowserViewModel vm, Tag: PaneSortColumn column }) return;
        vm.SortBy(column);
        UpdateSortHeaders();
    }

    void UpdateSortHeaders() {
        foreach (var (vm, headers) in new[] {
                     (Left, new[] { LeftNameHeader, LeftSizeHeader, LeftDateHeader }),
                     (Right, new[] { RightNameHeader, RightSizeHeader, RightDateHeader }) }) {
            foreach (var header in headers) {
                var column = (PaneSortColumn)header.Tag!;
                // Only the sorted column gets an arrow: sorted by Size descending shows "Size ↓",
                // and the other headers show the bare column name. Each header's Tag must hold a
                // PaneSortColumn, or the cast throws.
                header.Content = vm.SortColumn != column ? column.ToString()
                    : column + (vm.SortDescending ? " ↓" : " ↑");
            }
        }
    }

    void ApplyViewMode(bool left) {
        var vm = left ? Left : Right;
        var list = left ? LeftList : RightList;
        var thumbnails = vm.ViewMode == PaneViewMode.Thumbnails;
        // Both the template and the panel come from the window's resources under these keys and
        // are swapped together.
        list.ItemTemplate = (IDataTemplate)Resources[thumbnails ? "ThumbnailsTemplate" : "DetailsTemplate"]!;
        list.ItemsPanel = (ITemplate<Panel?>)Resources[thumbnails ? "ThumbnailsPanel" : "DetailsPanel"]!;
        // Thumbnails load again each time the mode is applied, but only for rows that still lack
        // one.
        if (thumbnails) LoadThumbnails(vm);
    }

    // Image files decoded small on a worker thread; each row shows its thumbnail when ready.
    static void LoadThumbnails(LocalBrowserViewModel vm) {
        // Files are read straight from the local disk, so remote panes get no thumbnails.
        if (vm.IsRemote) return;
        // The row list is taken on the calling thread, so the worker never reads the pane's
        // Entries collection.
        var images = vm.Entries.Where(x => !x.IsDirectory && x.Thumbnail is null
            && ImageExtensions.Contains(Path.GetExtension(x.Name).ToLowerInvariant())).ToList();
        Task.Run(() => {
            foreach (var entry in images) {
                try {
                    using var stream = File.OpenRead(entry.FullPath);
                    // Decoded at 96 pixels wide rather than at full size.
                    var bitmap = Bitmap.DecodeToWidth(stream, 96);
                    // The decoded bitmap is handed to the row on the UI thread.
                    Dispatcher.UIThread.Post(() => entry.Thumbnail = bitmap);
                } catch {
                    // Not a readable image: the row stays without a thumbnail.
                }
            }
        });
    }

    void RestorePane(LocalBrowserViewModel vm, PaneState s) {
        // A folder that no longer exists, or the empty path saved for a remote pane, leaves the
        // pane where it is. The view preferences are applied either way.
        if (Directory.Exists(s.Path)) vm.Navigate(s.Path);
        ApplyPanePrefs(vm, s);
    }

    void ApplyPanePrefs(LocalBrowserViewModel vm, PaneState s) {
        vm.ViewMode = s.ViewMode;
        vm.SortColumn = s.SortColumn;
        vm.SortDescending = s.SortDescending;
        vm.ShowHidden = s.ShowHidden;
        // The filter box feeds the pane's filter, so the box shows what is applied.
        (vm == Left ? LeftFilterBox : RightFilterBox).Text = s.Filter;
    }

    /// <summary>
    /// Both panes and the active side are written together as one CommanderState.
    /// </summary>
    void SaveState() =>
        new CommanderState { LeftActive = _leftActive, Left = PaneStateOf(Left), Right = PaneStateOf(Right) }.Save();

    static PaneState PaneStateOf(LocalBrowserViewModel vm) => new() {
        // A remote folder means nothing on the next start.
        Path = vm.IsRemote ? string.Empty : vm.CurrentPath,
        ViewMode = vm.ViewMode,
        SortColumn = vm.SortColumn,
        SortDescending = vm.SortDescending,
        Filter = vm.Filter,
        ShowHidden = vm.ShowHidden,
    };

    Task<bool> Confirm(string message, string okText) => Ask(message, okText, null);

    // A small modal: the message, an optional input box, Cancel and the OK button.
    async Task<bool> Ask(string message, string okText, TextBox? input) {
        // IsDefault and IsCancel let Enter pick OK and Escape pick Cancel.
        var ok = new Button { Content = okText, IsDefault = true, Classes = { "accent" } };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Classes = { "ghost" } };
        var body = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        body.Children.Add(new TextBlock { Text = message, MaxWidth = 380, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (input is not null) body.Children.Add(input);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, ok } });
        var dialog = new Window {
            Title = AppTitle,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = body,
        };
        // The input text is selected on open, so typing replaces the suggested value.
        dialog.Opened += (_, _) => { input?.Focus(); input?.SelectAll(); };
        ok.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        // The dialog closes with true only through OK. Closing it any other way, as with its
        // title-bar button, yields bool's default, false.
        return await dialog.ShowDialog<bool>(this);
    }

    async void OnRename(object? s, RoutedEventArgs e) => await Rename();
    async void OnPack(object? s, RoutedEventArgs e) => await Pack();
    void OnExtract(object? s, RoutedEventArgs e) => Extract();

    async Task Rename() {
        var vm = ActiveVm;
        // Renames the selected row, not the marked ones.
        if (vm.SelectedEntry is not { IsParent: false } entry) return;
        var box = new TextBox { Text = entry.Name, MinWidth = 320 };
        if (!await Ask($"Rename {entry.Name} to:", "Rename", box)) return;
        var name = box.Text?.Trim();
        // A name that is empty after trimming, or unchanged, ends the rename without queuing
        // anything.
        if (string.IsNullOrEmpty(name) || name == entry.Name) return;
        // The session and the pane are captured now, so the job renames through the connection
        // that was present when the rename was asked for.
        var session = vm.Session;
        await Enqueue($"Rename {entry.Name} to {name}", (_, ct) => session is not null
            ? session.RenameAsync(entry.FullPath, RemoteCombine(vm.CurrentPath, name), ct)
            : Task.Run(() => {
                var target = Path.Combine(vm.CurrentPath, name);
                if (entry.IsDirectory) Directory.Move(entry.FullPath, target);
                else File.Move(entry.FullPath, target);
            }));
        // The awaited job ends only after both panes were refreshed, so the renamed row can be
        // found by its new name. If it is missing, the selection stays as it was.
        vm.SelectedEntry = vm.Entries.FirstOrDefault(x => x.Name == name) ?? vm.SelectedEntry;
    }

    async Task Pack() {
        var items = ActiveSelection();
        if (items.Count == 0) return;
        if (ActiveSession is { } session) {
            PackRemote(session, items);
            return;
        }
        if (OtherVm.IsRemote) {
            Status("Archives are packed into a local pane.");
            return;
        }
        var source = ActiveVm.CurrentPath;
        // One item named "photos" suggests "photos". Several items in ".../docs/" suggest "docs",
        // since the trailing separator is trimmed first so GetFileName isn't empty.
        var suggested = items.Count == 1 ? items[0].Name : Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
        if (await new PackDialog(suggested).ShowDialog<PackResult?>(this) is not { } result) return;
        var archive = Path.Combine(OtherVm.CurrentPath, result.FileName);
        // Names are relative to the source folder, and ArchiveService stores the entries under
        // those relative paths.
        var names = items.Select(x => x.Name).ToList();
        // Packing runs on a worker thread. The token also goes to Task.Run, so a cancel before it
        // starts skips it.
        await Enqueue("Pack " + archive, (progress, ct) =>
            Task.Run(() => ArchiveService.Pack(source, names, archive, result.Format, progress, ct), ct));
    }

    // On a server that can stream a folder as one archive, each entry comes as <name>.tar.gz.
    void PackRemote(IFileTransferSession session, List<LocalEntryViewModel> items) {
        // Both conditions are checked before anything is queued, so a refusal queues nothing.
        if (!session.SupportsArchiveDownload || OtherVm.IsRemote) {
            Status(OtherVm.IsRemote ? "Packed downloads go into a local pane." : "This server can't send a folder as an archive.");
            return;
        }
        foreach (var entry in items) {
            // A folder "logs" becomes "logs.tar.gz" in the other pane's folder, and each entry is
            // its own job.
            var archive = Path.Combine(OtherVm.CurrentPath, entry.Name + ".tar.gz");
            // The archive's size is unknown until it is done, so there is no fraction to show.
            _ = Enqueue("Download " + archive, (_, ct) => session.DownloadArchiveAsync(entry.FullPath, archive, null, ct));
        }
    }

    void Extract() {
        var items = ActiveSelection();
        if (ActiveVm.IsRemote || OtherVm.IsRemote) {
            Status("Archives are extracted only between local panes.");
            return;
        }
        // One selected item that is a folder, or whose name maps to no format, rejects the whole
        // selection.
        if (items.Count == 0 || items.Any(x => x.IsDirectory || ArchiveService.FormatOf(x.Name) is null)) {
            Status("Extract needs .zip, .tar.gz/.tgz or .tar.bz2/.tbz2 archives selected.");
            return;
        }
        var dest = OtherVm.CurrentPath;
        // Each archive is its own job. Extraction gets neither the progress reporter nor the
        // token, so Escape can't stop it.
        foreach (var archive in items)
            _ = Enqueue($"Extract {archive.Name} to {dest}", (_, _) =>
                Task.Run(() => ArchiveService.Extract(archive.FullPath, ArchiveService.FormatOf(archive.Name)!.Value, dest)));
    }

    async Task ShowProperties() {
        if (ActiveVm.SelectedEntry is not { IsParent: false } entry) return;
        // Remote rows are described through the session, local ones by their path on disk.
        await (ActiveSession is { } session
            ? new PropertiesDialog(entry, session)
            : new PropertiesDialog(entry.FullPath, entry.IsDirectory)).ShowDialog(this);
    }

    /// <summary>
    /// The returned task completes once the job has ended and both panes were refreshed, whether it
    /// succeeded, failed or was cancelled. Awaiting callers never see the job's exception; it only
    /// reaches the status line.
    /// </summary>
    Task Enqueue(string label, Func<IProgress<double>, CancellationToken, Task> work) {
        var done = new TaskCompletionSource();
        _jobs.Enqueue((label, work, done));
        // While _running is set, the loop already draining the queue will pick the job up, so no
        // second loop starts.
        if (_running) Status("Queued: " + label);
        else _ = RunJobsAsync();
        return done.Task;
    }

    async Task RunJobsAsync() {
        _running = true;
        while (_jobs.TryDequeue(out var job)) {
            var (label, work, done) = job;
            // Each job gets a new source, stored in _cts so Escape reaches it. The using
            // declaration disposes it at the end of each pass.
            using var cts = _cts = new CancellationTokenSource();
            string outcome;
            try {
                Status(label + "…");
                // Reports that arrive after the job has ended are dropped.
                await work(new Progress<double>(p => { if (_cts == cts) Status($"{label}: {p:P0} (Esc cancels)"); }), cts.Token);
                outcome = label + ": done";
            } catch (OperationCanceledException) {
                outcome = label + ": cancelled";
            } catch (Exception ex) {
                outcome = $"{label}: failed — {ex.Message}";
            }
            // Cleared so that an Escape between jobs cancels nothing and late progress reports are
            // dropped.
            _cts = null;
            // Refreshed before the outcome is shown, since a refresh rewrites the status line; the
            // job counts as done once both panes show its result.
            try {
                await Task.WhenAll(Left.Refresh(), Right.Refresh());
            } catch {
                // A server folder that can't be listed any more stays as it was.
            }
            Status(outcome);
            // Completes the task handed out by Enqueue for this job.
            done.TrySetResult();
        }
        _running = false;
    }

    void Transfer(bool move) {
        var items = ActiveSelection();
        // Always from the active pane into the other one; an empty selection does nothing.
        if (items.Count > 0) _ = EnqueueTransfer(ActiveVm, OtherVm, items, move);
    }

    // Copy, or move (copy then remove the source), of rows of one pane into the other pane's folder;
    // between a server and the local disk that is a download or an upload.
    async Task EnqueueTransfer(LocalBrowserViewModel from, LocalBrowserViewModel to, List<LocalEntryViewModel> items, bool move) {
        var dest = to.CurrentPath;
        if (from.Session is not null && to.Session is not null) {
            Status("Copying between two servers isn't supported; copy through a local folder.");
            return;
        }
        // Two local panes have equal (null) sessions, so this also refuses a local copy onto the
        // same folder.
        if (from.Session == to.Session && from.CurrentPath == dest) {
            Status("Source and target are the same folder.");
            return;
        }
        var sep = Path.DirectorySeparatorChar;
        // A separator is appended to both sides so that only true nesting matches. Copying "/a/b"
        // into "/a/b/c" gives "/a/b/c/", which starts with "/a/b/", and is refused. "/a/bc" gives
        // "/a/bc/" and is allowed.
        if (from.Session is null && to.Session is null && items.Any(x => x.IsDirectory && (dest.TrimEnd(sep) + sep).StartsWith(x.FullPath + sep))) {
            Status("A folder can't go into itself or its own subfolder.");
            return;
        }
        // A remote target is checked against its listed rows by name, a local one on disk.
        var existing = items.Count(x => to.IsRemote ? to.Entries.Any(e => e.Name == x.Name) : Path.Exists(Path.Combine(dest, x.Name)));
        // One question covers every clash, and confirming it lets all of them be overwritten.
        if (existing > 0 && !await Confirm($"{existing} item(s) already exist in {dest}. Overwrite?", "Overwrite")) return;
        var label = $"{(move ? "Move" : "Copy")} {items.Count} item(s) to {dest}";
        // A source session means download, a target session means upload, and two local panes copy
        // on a worker thread.
        await Enqueue(label, (progress, ct) => from.Session is { } source ? Download(source, items, dest, move, progress, ct)
            : to.Session is { } target ? Upload(target, items, dest, move, progress, ct)
            : Task.Run(() => CopyLocal(items, dest, move, progress, ct), ct));
    }

    // Progress of one file's bytes within the whole transfer of `count` items.
    static IProgress<ulong> ItemProgress(IProgress<double> progress, int index, int count, long size) =>
        new Progress<ulong>(b => progress.Report((index + (double)b / Math.Max(1, size)) / count));

    /// <summary>
    /// Folders are downloaded without byte progress; they advance the bar only once finished.
    /// </summary>
    static async Task Download(IFileTransferSession session, List<LocalEntryViewModel> items, string dest, bool move,
        IProgress<double> progress, CancellationToken ct) {
        for (var i = 0; i < items.Count; i++) {
            var item = items[i];
            var target = Path.Combine(dest, item.Name);
            if (item.IsDirectory) await session.DownloadDirectoryAsync(item.FullPath, target, ct);
            else await session.DownloadFileAsync(item.FullPath, target, ItemProgress(progress, i, items.Count, item.Size), ct);
            // With move, each item's remote source is deleted right after that item arrives. A
            // failure partway leaves earlier items moved and later ones untouched.
            if (move) await DeleteRemote(session, item.FullPath, item.IsDirectory, ct);
            // With four items, the report after the second one is 0.5.
            progress.Report((i + 1.0) / items.Count);
        }
    }

    static async Task Upload(IFileTransferSession session, List<LocalEntryViewModel> items, string dest, bool move,
        IProgress<double> progress, CancellationToken ct) {
        for (var i = 0; i < items.Count; i++) {
            var item = items[i];
            // Server paths are built with RemoteCombine, while local ones use Path.Combine.
            var target = RemoteCombine(dest, item.Name);
            if (item.IsDirectory) await session.UploadDirectoryAsync(item.FullPath, target, ct);
            else await session.UploadFileAsync(item.FullPath, target, ItemProgress(progress, i, items.Count, item.Size), ct);
            if (move) {
                // The local source is deleted only after its upload has been awaited.
                if (item.IsDirectory) Directory.Delete(item.FullPath, recursive: true);
                else File.Delete(item.FullPath);
            }
            progress.Report((i + 1.0) / items.Count);
        }
    }

    // Folders are emptied first: SFTP removes only empty ones.
    static async Task DeleteRemote(IFileTransferSession session, string path, bool isDirectory, CancellationToken ct) {
        // Depth-first: every child is removed before its folder.
        if (isDirectory)
            foreach (var child in await session.ListDirectoryAsync(path, ct))
                await DeleteRemote(session, child.FullPath, child.IsDirectory, ct);
        await session.DeleteAsync(path, isDirectory, ct);
    }

    async Task Connect() {
        // A cancelled dialog returns null, and nothing is connected.
        if (await new ConnectDialog().ShowDialog<ConnectResult?>(this) is { } result) await ConnectActiveAsync(result);
    }

    /// <summary>Connects the active pane; a failure goes to the status line and the pane stays as it was.</summary>
    internal async Task ConnectActiveAsync(ConnectResult r) {
        // The side is captured before any await, so switching panes while connecting still stores
        // the session on the side that asked.
        var left = _leftActive;
        var vm = ActiveVm;
        // Any protocol not listed, S3 among them, gets an S3Session built from the region and
        // bucket.
        IFileTransferSession session = r.Protocol switch {
            RemoteProtocol.Sftp => new SftpSession { OnVerifyHostKey = AskHostKey },
            RemoteProtocol.Ftp => new FtpSession(),
            RemoteProtocol.Ftps => new FtpSession(useFtps: true),
            _ => new S3Session(r.Region, r.Bucket),
        };
        Status($"Connecting to {r.Options.Host}…");
        try {
            await session.ConnectAsync(r.Options);
            // The pane lists its folder through the session only after the session itself has
            // connected.
            await vm.ConnectAsync(session);
        } catch (Exception ex) {
            // On failure only the new session is disposed; the side's earlier session stays in
            // use.
            session.Dispose();
            Status($"Connecting to {r.Options.Host} failed: {ex.Message}");
            return;
        }
        ((left ? _leftSession : _rightSession) as IDisposable)?.Dispose();
        // The previous session of this side was disposed just above, only once the new one had
        // worked.
        if (left) _leftSession = session; else _rightSession = session;
        Status($"Connected to {r.Options.Host}.");
    }

    // Called on the connecting thread. No known-hosts store is kept here, so each connect asks.
    HostKeyPromptResult AskHostKey(HostKeyPrompt p) =>
        Dispatcher.UIThread.InvokeAsync(() => Confirm(
            $"The host key of {p.Host}:{p.Port} is unknown:\n{p.KeyAlgorithm} SHA256:{p.FingerprintSha256}\nConnect and trust it this time?", "Connect"))
            .GetAwaiter().GetResult() ? HostKeyPromptResult.TrustOnce : HostKeyPromptResult.Reject;

    void Disconnect() {
        // Does nothing when the active pane has no session.
        if (ActiveSession is not { } session) return;
        SetActiveSession(null);
        ActiveVm.Disconnect();
        // Disposed last, after neither the session field nor the pane holds it any more.
        session.Dispose();
        Status("Disconnected.");
    }

    static void CopyLocal(List<LocalEntryViewModel> items, string dest, bool move, IProgress<double> progress, CancellationToken ct) {
        // Total bytes are counted up front by walking every folder. Math.Max keeps the divisor at
        // 1 or more, so two empty files give a total of 1 and progress stays at 0.
        var total = Math.Max(1, items.Sum(x => x.IsDirectory
            ? new DirectoryInfo(x.FullPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : x.Size));
        long copied = 0;
        void Copy(FileSystemInfo source, string target) {
            // Checked before each file and each folder; whatever was already copied stays.
            ct.ThrowIfCancellationRequested();
            if (source is FileInfo file) {
                // Overwriting matches the confirmation asked before the job was queued.
                file.CopyTo(target, overwrite: true);
                copied += file.Length;
                progress.Report((double)copied / total);
                return;
            }
            // CreateDirectory also succeeds on an existing folder, so copied folders merge into
            // ones already there.
            Directory.CreateDirectory(target);
            foreach (var child in ((DirectoryInfo)source).EnumerateFileSystemInfos())
                Copy(child, Path.Combine(target, child.Name));
        }
        foreach (var item in items) {
            Copy(item.IsDirectory ? new DirectoryInfo(item.FullPath) : new FileInfo(item.FullPath), Path.Combine(dest, item.Name));
            // With move, each item's source is removed only after its whole copy has finished.
            if (!move) continue;
            if (item.IsDirectory) Directory.Delete(item.FullPath, recursive: true);
            else File.Delete(item.FullPath);
        }
    }

    /// <summary>
    /// Only remembers the press; a drag starts in OnListPointerMoved once the pointer has travelled
    /// far enough.
    /// </summary>
    void OnListPointerPressed(object? sender, PointerPressedEventArgs e) {
        _dragCandidateList = sender as ListBox;
        // The row is found by walking up from the element under the pointer. A press on empty list
        // space leaves null, and no drag starts.
        _dragCandidateItem = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext as LocalEntryViewModel;
        _pressPos = e.GetPosition(this);
        _pressArgs = e;
    }

    async void OnListPointerMoved(object? sender, PointerEventArgs e) {
        // A drag needs a remembered press on the same list and on a row other than the parent row.
        if (_pressArgs is not { } press || sender != _dragCandidateList || _dragCandidateItem is not { IsParent: false } pressed) return;
        // A released button forgets the press, so later moves start nothing.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
            _pressArgs = null;
            return;
        }
        var moved = e.GetPosition(this) - _pressPos;
        var threshold = PlatformSettings?.GetTapSize(e.Pointer.Type) ?? new Size(4, 4);
        // The drag begins once the pointer moves half the platform's tap size on either axis, with
        // a 4 by 4 fallback that gives 2 pixels.
        if (Math.Abs(moved.X) < threshold.Width / 2 && Math.Abs(moved.Y) < threshold.Height / 2) return;
        _pressArgs = null;
        var vm = sender == LeftList ? Left : Right;
        var items = vm.Entries.Where(x => x.IsMarked).ToList();
        // Marked rows are dragged when there are any, even if the pressed row is not among them;
        // otherwise only the pressed row.
        if (items.Count == 0) items.Add(pressed);
        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(DragFormat, string.Join('\n', items.Select(x => x.FullPath))));
        // Only a copy is offered.
        await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy);
    }

    /// <summary>
    /// The drop is accepted only while the dragged paths match rows of the opposite pane.
    /// </summary>
    void OnDragOver(object? sender, DragEventArgs e) =>
        e.DragEffects = DraggedOnto(sender, e) is null ? DragDropEffects.None : DragDropEffects.Copy;

    void OnDrop(object? sender, DragEventArgs e) {
        if (DraggedOnto(sender, e) is not { } items) return;
        var onLeft = sender == LeftDock;
        // A drop always copies, from the opposite pane into the pane of the dock under the
        // pointer.
        _ = EnqueueTransfer(onLeft ? Right : Left, onLeft ? Left : Right, items, move: false);
    }

    // The dragged rows, when they come from the pane other than the dock under the pointer.
    List<LocalEntryViewModel>? DraggedOnto(object? dock, DragEventArgs e) {
        // Rows are looked up in the pane opposite the dock, so a drop normally matches nothing
        // when it lands on the pane the drag came from.
        var source = dock == LeftDock ? Right : Left;
        // Data without DragFormat gives null and so refuses the drop.
        if (e.DataTransfer.TryGetValue(DragFormat)?.Split('\n') is not { } paths) return null;
        // Paths are matched against the source pane's current rows, so anything no longer listed
        // drops out.
        var items = source.Entries.Where(x => !x.IsParent && paths.Contains(x.FullPath)).ToList();
        return items.Count > 0 ? items : null;
    }
}
