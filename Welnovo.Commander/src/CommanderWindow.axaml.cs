using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Welnovo.Commander.Services;
using Welnovo.Connectivity;
using Welnovo.Security;
using Welnovo.UI.Services;
using Welnovo.UI.ViewModels;

namespace Welnovo.Commander.Views;

// Dual-pane file commander: a left and right LocalBrowserViewModel, the active
// pane driving the list and status. F-keys and Total-Commander-style shortcuts.
public partial class CommanderWindow : Window {
    // Total Commander–style: many independent windows, each its own
    // panes, copy jobs and connections. Connecting in one window doesn't touch another.
    public static string? StartPath { get; set; }
    public static bool PreferInWindowMenu { get; set; }
    // "Reset Folder Access…" is a sandbox concept — hidden outside the Mac App Store build.
    public bool ShowFolderAccess => InstallInfo.IsMacAppSandbox;
    // 1-based instance number: the lowest not used by an open Commander window, so closing
    // window 2 lets the next one reopen as number 2.
    static int NextInstanceNumber() {
        var used = new HashSet<int>();
        foreach (var w in Welnovo.UI.Services.WindowManager.Open)
            if (w is CommanderWindow cw) used.Add(cw._no);
        var n = 1;
        while (used.Contains(n)) n++;
        return n;
    }
    /// <summary>
    /// Computed once, when the field initializer runs. It takes the lowest number not held by an
    /// open Commander window. For example, with windows 1 and 3 open, this window becomes 2.
    /// </summary>
    readonly int _no = NextInstanceNumber();
    // The subset of OS-granted folders still open; revoked when the window closes.
    readonly List<IStorageItem> _scopedFolders = new();
    bool _bookmarksRestored; // gates the prompted re-grant flow until startup has finished
    bool _leftActive = true;
    IFileTransferSession? _leftSession, _rightSession; // per pane — either can be local or remote

    // Drag candidate: where/which row the press happened on.
    Point _pressPos;
    ListBox? _dragCandidateList;
    LocalEntryViewModel? _dragCandidateItem;
    PointerPressedEventArgs? _pressArgs;

    CommanderState? _restoreState;
    NativeMenuItem? _hiddenNativeItem;

    const string WebsiteUrl = "https://vendor.example";
    const string ReportBugUrl = "https://vendor.example/report-bug.html";

    // Quick-search buffer and when it was last typed into.
    string _search = string.Empty;
    DateTime _searchAt = DateTime.MinValue;

    // Copy/move job queue: label, work, completion.
    readonly Queue<(string, Func<IProgress<double>, CancellationToken, Task>, TaskCompletionSource)> _jobs = new();
    CancellationTokenSource? _cts;
    bool _running;

    // Currently-active pane's VM/list/session, and the opposite pane's:
    LocalBrowserViewModel ActiveVm => _leftActive ? Left : Right;
    LocalBrowserViewModel OtherVm => _leftActive ? Right : Left;
    ListBox ActiveList => _leftActive ? LeftList : RightList;
    IFileTransferSession? ActiveSession => _leftActive ? _leftSession : _rightSession;
    IFileTransferSession? OtherSession => _leftActive ? _rightSession : _leftSession;
    /// <summary>
    /// Writes to whichever pane is active at call time; switch panes first to target the other one.
    /// </summary>
    void SetActiveSession(IFileTransferSession? s) { if (_leftActive) _leftSession = s; else _rightSession = s; }

    /// <summary>
    /// Adds a separator only when missing: "/" with "x" gives "/x", and "/a" with "x" gives "/a/x".
    /// </summary>
    static string RemoteCombine(string dir, string name) =>
        dir.EndsWith('/') ? dir + name : dir + "/" + name;

    internal static string RemoteParent(string path) {
        var trimmed = path.TrimEnd('/');
        var idx = trimmed.LastIndexOf('/');
        // Examples: "/a/b/" gives "/a", "/a" gives "/" (idx 0), and a name with no slash also
        // gives "/".
        return idx > 0 ? trimmed.Substring(0, idx) : "/";
    }

    // Marked entries of the active pane, or the selected row when nothing is marked.
    List<LocalEntryViewModel> ActiveSelection() {
        var marked = ActiveVm.Entries.Where(x => x.IsMarked).ToList();
        // The ".." parent row never counts as a selection, so with nothing marked it yields an
        // empty list.
        if (marked.Count == 0 && ActiveVm.SelectedEntry is { IsParent: false } sel)
            marked.Add(sel);
        return marked;
    }

    public LocalBrowserViewModel Left { get; } = new();
    public LocalBrowserViewModel Right { get; } = new();
    public CommanderWindow() {
        DataContext = this;
        InitializeComponent();

        // Keys: AddHandler on the root (not KeyDown=): Tab/arrows are intercepted by the focus
        // manager and never reach the root's normal KeyDown — tunneling (.Tunnel, here) does.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Focus moves with the active pane, so a click on a path box would otherwise leave F-keys
        // armed for the other pane; tunnel from each dock instead.
        LeftDock.AddHandler(PointerPressedEvent, (_, _) => SetActive(true), RoutingStrategies.Tunnel);
        RightDock.AddHandler(PointerPressedEvent, (_, _) => SetActive(false), RoutingStrategies.Tunnel);

        // Drag from the file list → dropped on the other pane's dock. Press records where/which
        // row; moving off the press point beyond the platform threshold starts the drag.
        LeftList.AddHandler(PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel);
        RightList.AddHandler(PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel);
        LeftList.AddHandler(PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel);
        RightList.AddHandler(PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel);

        DragDrop.SetAllowDrop(LeftDock, true);
        DragDrop.SetAllowDrop(RightDock, true);
        LeftDock.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        RightDock.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        LeftDock.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        RightDock.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnel on the window: the focused ListBox would eat Tab (focus switch) and
        // Space (ListBoxItem.Space = SelectCurrentItem) before window bubbling sees them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Quick-search: typing letters jumps to the first matching name in the active list.
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);

        // The Shift and Alt shortcut labels are set only off macOS; the Mac labels come from
        // markup.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
            RenameBtn.Content = "Shift+F6 Rename";
            PackBtn.Content = "Alt+F5 Pack";
            ExtractBtn.Content = "Alt+F9 Extract";
        }

        // Retitle when a pane changes directory; title tracks the focused pane.
        Left.PropertyChanged += OnVmPropertyChanged;
        Right.PropertyChanged += OnVmPropertyChanged;

        // Restore where you left off, same as any GUI app: each pane's folder + column
        // settings, which pane is focused, and the secondary-toolbar state. Load() returns
        // null on first run, which defaults below apply. A Finder/jump-list path, when
        // present, wins for both panes (the explicit "open here" request) and keeps the
        // saved column prefs.
        var saved = CommanderState.Load();
        // On first run, or with no saved state, the left pane starts active.
        var leftActive = saved?.LeftActive ?? true;
        // The start path is used only if it exists on disk; otherwise the saved folders are
        // restored instead.
        if (!string.IsNullOrEmpty(StartPath) && Directory.Exists(StartPath)) {
            Left.Navigate(StartPath);
            Right.Navigate(StartPath);
            // Both panes just navigated off the null: without this, saved view modes,
            // column layout and filters for them are dropped entirely.
            if (saved != null) {
                ApplyPanePrefs(Left, saved.Left);
                ApplyPanePrefs(Right, saved.Right);
            }
        } else if (saved != null) {
            RestorePane(Left, saved.Left);
            RestorePane(Right, saved.Right);
        }
        // Kept so that panes can be re-navigated to their saved paths once the bookmarks are
        // reopened.
        _restoreState = saved;

        InWindowMenu.IsVisible = PreferInWindowMenu;
        SetActive(leftActive);
        UpdateSortHeaders();
        ApplyViewMode(true);
        ApplyViewMode(false);
        LeftPathBox.Text = Left.CurrentPath;
        RightPathBox.Text = Right.CurrentPath;
        UpdateTitle();
        Closed += (_, _) => {
            // State is saved before the sessions are disposed, while the panes still describe
            // their last location.
            SaveState();
            (_leftSession as IDisposable)?.Dispose();
            (_rightSession as IDisposable)?.Dispose();
        };

        // Every browser can trip the sandbox prompt (hide-metadata peeks, preview loads) — wire
        // both; tokens let second-level grants supersede first-level ones.
        Left.RequestAccessAsync = p => PromptFolderAccessAsync(Left, p);
        Right.RequestAccessAsync = p => PromptFolderAccessAsync(Right, p);

        // The menu item is removed at construction, before the window is shown.
        if (!ShowFolderAccess) RemoveResetFolderAccessMenuItem();

        // Sandbox re-grant flow: the folders you granted last session are reopened only once
        // the window is loaded, so any "resume at the old path" prompt appears inside the window.
        if (ShowFolderAccess) Loaded += OnLoadedRestoreBookmarks;
    }
    async void OnLoadedRestoreBookmarks(object? sender, RoutedEventArgs e) {
        foreach (var bookmark in MacBookmarkStore.Load()) {
            try {
                // A bookmark that resolves to nothing is skipped without being removed from the
                // store.
                if (await StorageProvider.OpenFolderBookmarkAsync(bookmark) is not { } folder)
                    continue;
                _scopedFolders.Add(folder);
                var path = StorageProviderExtensions.TryGetLocalPath(folder);
                if (!string.IsNullOrEmpty(path)) {
                    Left.GrantFolder(path);
                    Right.GrantFolder(path);
                }
            } catch {
                // Unreadable/expired bookmark: that path is re-granted on first touch instead.
            }
        }
        // Set even when every bookmark failed, so prompts are never gated for the rest of the
        // session.
        _bookmarksRestored = true;

        // The saved pane may now resolve behind its bookmark (pre-restore home came out "/").
        if (_restoreState != null) {
            // Panes that already reached their saved path are left alone, as are panes whose saved
            // path is gone.
            ReNavigateIfPending(Left, _restoreState.Left);
            ReNavigateIfPending(Right, _restoreState.Right);
        }
    }
    static void ReNavigateIfPending(LocalBrowserViewModel vm, PaneState s) {
        // The comparison is exact and ordinal, so a path that differs only in case is navigated
        // again.
        if (!string.IsNullOrEmpty(s.Path)
            && !string.Equals(vm.CurrentPath, s.Path, StringComparison.Ordinal)
            && Directory.Exists(s.Path))
            vm.Navigate(s.Path);
    }
    async void OnLeftGrant(object? s, RoutedEventArgs e) => await GrantFolderAsync(Left);
    async void OnRightGrant(object? s, RoutedEventArgs e) => await GrantFolderAsync(Right);
    // "Grant access..." — for paths the sandbox reports "/" for: pick a folder here and the
    // OS grants everything beneath it, persisted as a bookmark.
    async Task GrantFolderAsync(LocalBrowserViewModel vm) {
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var picks = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
            Title = "Grant access to a folder (pick your Home or / for broad access)",
            AllowMultiple = false
        });
        if (picks.FirstOrDefault() is not { } folder) return;
        await RememberScopedFolderAsync(folder);
        if (folder.TryGetLocalPath() is { Length: > 0 } path) {
            vm.Navigate(path); // OnCurrentPathChanged → refresh picks up the new grant
            SyncStuckContainerPanel(vm, path);
        }
    }

    // The in-app counterpart of the Mac Finder prompt: when a pane asks for a folder the
    // sandbox denied, ask right here in the window and navigate the asking pane straight
    // into what was picked (an ancestor suggestion grants its whole subtree).
    async Task<string?> PromptFolderAccessAsync(LocalBrowserViewModel vm, string deniedPath) {
        // No picker appears while startup is still reopening saved bookmarks. Until then a denial
        // returns null, and the path may resolve once its bookmark is back.
        if (!_bookmarksRestored) return null;
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        IStorageFolder? start = null;
        // If the home folder can't be resolved, start stays null and the picker opens at its
        // default location.
        try { start = await top.StorageProvider.TryGetFolderFromPathAsync(RealHomeDirectory()); } catch { }
        var picks = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
            Title = "Grant access to this folder (or pick your Home for full access)",
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        if (picks.FirstOrDefault() is not { } folder) return null;
        await RememberScopedFolderAsync(folder);
        // A pick with no local path, such as a non-file provider, grants nothing to the pane.
        if (folder.TryGetLocalPath() is not { Length: > 0 } path) return null;
        // The other pane is synced first, so both panes leave the container home together.
        SyncStuckContainerPanel(vm, path);
        return path;
    }

    async Task RememberScopedFolderAsync(IStorageFolder folder) {
        _scopedFolders.Add(folder);
        try {
            // An empty or missing bookmark is not persisted, but the folder stays in
            // _scopedFolders for this session.
            if (await folder.SaveBookmarkAsync() is { Length: > 0 } bm) {
                var all = MacBookmarkStore.Load();
                // Bookmarks are deduplicated by exact string, so granting the same folder twice
                // stores it once.
                if (!all.Contains(bm)) {
                    all.Add(bm);
                    MacBookmarkStore.Save(all);
                }
            }
        } catch {
            // Still usable for this session even if persisting fails.
        }
    }
    // Real folder, not the sandbox container — "/Users/name" when identifiable.
    static string RealHomeDirectory() =>
        OperatingSystem.IsMacOS() ? "/Users/" + Environment.UserName
                                  : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // Sandbox quirk: after a grant, the OTHER pane can still be stuck displaying the bare
    // container home because the initial navigation happened before the grant existed.
    // If that's where it is, drag it along home.
    void SyncStuckContainerPanel(LocalBrowserViewModel granted, string path) {
        // The pane is picked by reference, and any pane that isn't Left is treated as Right.
        var other = granted == Left ? Right : Left;
        // Only a local pane sitting exactly on the container home is moved; any folder the user
        // chose is kept.
        if (!other.IsRemote && IsSandboxContainerHome(other.CurrentPath))
            other.Navigate(path);
    }

    static bool IsSandboxContainerHome(string? path) =>
        InstallInfo.IsMacAppSandbox && !string.IsNullOrEmpty(path)
        && string.Equals(path!.TrimEnd('/'),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/'),
            StringComparison.Ordinal);

    async void NmResetFolderAccess(object? s, EventArgs e) => await ResetFolderAccessAsync();
    // "Reset Folder Access…" manipulates sandbox bookmarks, so it only makes sense where the
    // sandbox is real; elsewhere the item is removed from the native menu.
    void RemoveResetFolderAccessMenuItem() {
        var menu = NativeMenu.GetMenu(this);
        if (menu is null) return;
        foreach (var top in menu.Items.OfType<NativeMenuItem>()) {
            if (top.Menu is not { } sub) continue;
            // Matching uses the exact header text, including the ellipsis, so renaming the menu
            // item in markup stops its removal.
            var item = sub.Items.OfType<NativeMenuItem>().FirstOrDefault(i => i.Header == "Reset Folder Access…");
            if (item is null) continue;
            var idx = sub.Items.IndexOf(item);
            // The neighbour is read before removal, because indexes shift once the item is gone.
            var before = idx > 0 ? sub.Items[idx - 1] : null;
            sub.Items.Remove(item);
            // Don't strand a separator above where the item was.
            if (before is NativeMenuItemSeparator) sub.Items.Remove(before);
            // Only the first submenu that holds the item is changed.
            return;
        }
    }
    // Wipes every folder access: release each scoped folder, forget the bookmark store, and
    // send local panes home. The system re-prompts for whatever is still needed on the next open.
    async Task ResetFolderAccessAsync() {
        // This check still matters because the command can be reached even when the menu item is
        // shown.
        if (!InstallInfo.IsMacAppSandbox) {
            Status("Folder access reset applies only to the Mac App Store (sandboxed) build.");
            return;
        }
        if (!await Confirm("Reset access to all folders you've granted? You'll be asked again next time you open them.", "Reset"))
            return;
        // Folders are released before the store is cleared, so no scoped access outlives the
        // reset.
        foreach (var folder in _scopedFolders)
            (folder as IDisposable)?.Dispose();
        _scopedFolders.Clear();
        MacBookmarkStore.Clear();
        // Under the sandbox this is the same folder that IsSandboxContainerHome matches.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Remote panes keep their location, because folder grants don't apply to them.
        if (!Left.IsRemote) Left.Navigate(home);
        if (!Right.IsRemote) Right.Navigate(home);
        Status("Folder access reset. Grant folders again when needed.");
    }
    void UpdateTitle() {
        var path = ActiveVm.CurrentPath;
        var folder = string.IsNullOrEmpty(path)
            ? "This PC"
            : Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        // A root has no file name, so "/" trims to "" and the title falls back to the full path.
        if (string.IsNullOrEmpty(folder)) folder = path; // drive root etc.
        // The instance number appears in the title only when NumberInstances is set.
        Title = NumberInstances ? $"{AppTitle} {_no} — {folder}" : $"{AppTitle} — {folder}";
    }

    public void RefreshBoth() { Left.Refresh(); Right.Refresh(); }
    public void ToggleHiddenActive() { ActiveVm.ToggleHidden(); SyncHiddenCheck(); }

    void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // The sender is compared by reference, so any sender other than Left is handled as the
        // right pane.
        var left = sender == Left;
        if (e.PropertyName == nameof(LocalBrowserViewModel.ViewMode)) {
            ApplyViewMode(left);
            return;
        }
        // Only changes to ViewMode and CurrentPath update the UI here; other property changes are
        // ignored.
        if (e.PropertyName != nameof(LocalBrowserViewModel.CurrentPath)) return;
        if (left) LeftPathBox.Text = Left.CurrentPath; else RightPathBox.Text = Right.CurrentPath;
        UpdateSelectionStatus();
        UpdateTitle();
        var vm = left ? Left : Right;
        // Thumbnails load per directory, so each navigation in thumbnail mode loads them again.
        if (vm.ViewMode == Welnovo.UI.ViewModels.PaneViewMode.Thumbnails) LoadThumbnails(vm);
    }

    // Filter boxes — the toolbar's counterpart of the search boxes above the primary panel.
    void OnLeftFilterChanged(object? s, TextChangedEventArgs e) {
        // A null Text becomes an empty filter, which shows every entry.
        Left.Filter = LeftFilterBox.Text ?? string.Empty;
        MarkFilter(LeftFilterBox, LeftFilterClear);
    }
    void OnRightFilterChanged(object? s, TextChangedEventArgs e) {
        Right.Filter = RightFilterBox.Text ?? string.Empty;
        MarkFilter(RightFilterBox, RightFilterClear);
    }
    void OnLeftFilterClear(object? s, RoutedEventArgs e) {
        LeftFilterBox.Text = string.Empty;
        // Focus returns to the box so the user can type a new filter straight away.
        LeftFilterBox.Focus();
    }
    void OnRightFilterClear(object? s, RoutedEventArgs e) {
        RightFilterBox.Text = string.Empty;
        RightFilterBox.Focus();
    }
    static void MarkFilter(TextBox box, Button clear) {
        var on = !string.IsNullOrEmpty(box.Text);
        // The "filtered" style and the clear button are switched together, so they always agree.
        box.Classes.Set("filtered", on);
        clear.IsVisible = on;
    }
}
