using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Welnovo.Commander.Views;
using Welnovo.Connectivity;

namespace Welnovo.UI.ViewModels;

public enum PaneViewMode { Details, Thumbnails }

public enum PaneSortColumn { Name, Size, Date }

/// <summary>
/// One pane: the folder it shows, its rows (".." first, then folders, then files) and its view
/// prefs — filter, hidden files, sort and view mode.
/// </summary>
public sealed class LocalBrowserViewModel : INotifyPropertyChanged
{
    private readonly List<string> _granted = [];
    private List<LocalEntryViewModel> _all = [];
    private string _filter = string.Empty;
    private bool _showHidden;
    private PaneSortColumn _sortColumn;
    private bool _sortDescending;
    private PaneViewMode _viewMode;
    private LocalEntryViewModel? _selectedEntry;

    public LocalBrowserViewModel() => Navigate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public ObservableCollection<LocalEntryViewModel> Entries { get; } = [];

    public string CurrentPath { get; private set; } = string.Empty;

    /// <summary>The server this pane browses, or null for the local disk.</summary>
    public IFileTransferSession? Session { get; private set; }

    public bool IsRemote => Session is not null;

    /// <summary>Asked when a folder is refused; the pane then opens the path it returns.</summary>
    public Func<string, Task<string?>>? RequestAccessAsync { get; set; }

    public LocalEntryViewModel? SelectedEntry
    {
        get => _selectedEntry;
        set { _selectedEntry = value; Changed(); }
    }

    public string Filter
    {
        get => _filter;
        set { _filter = value; Rebuild(); }
    }

    public bool ShowHidden
    {
        get => _showHidden;
        set { _showHidden = value; Rebuild(); }
    }

    public PaneSortColumn SortColumn
    {
        get => _sortColumn;
        set { _sortColumn = value; Rebuild(); }
    }

    public bool SortDescending
    {
        get => _sortDescending;
        set { _sortDescending = value; Rebuild(); }
    }

    public PaneViewMode ViewMode
    {
        get => _viewMode;
        set { _viewMode = value; Changed(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Navigate(string path)
    {
        if (Session is { } session)
        {
            // A remote folder that can't be listed leaves the pane where it was.
            _ = ListRemoteAsync(session, path);
            return;
        }
        path = Path.GetFullPath(path);
        List<LocalEntryViewModel> entries;
        try
        {
            entries = new DirectoryInfo(path).EnumerateFileSystemInfos().Select(LocalEntryViewModel.From).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            _ = AskForAccessAsync(path);
            return;
        }
        catch (DirectoryNotFoundException) when (Directory.GetParent(path) is { } up)
        {
            // The folder went away (moved or deleted elsewhere): show the nearest one that is left.
            Navigate(up.FullName);
            return;
        }
        if (Directory.GetParent(path) is { } parent)
            entries.Insert(0, new LocalEntryViewModel { Name = "..", FullPath = parent.FullName, IsDirectory = true, IsParent = true });
        Show(path, entries);
    }

    /// <summary>Reads the folder again; for a server the task ends once the new listing shows.</summary>
    public Task Refresh()
    {
        if (Session is { } session) return ListRemoteAsync(session, CurrentPath);
        Navigate(CurrentPath);
        return Task.CompletedTask;
    }

    /// <summary>Switches the pane to a connected session's home folder; throws if it can't be listed.</summary>
    public async Task ConnectAsync(IFileTransferSession session)
    {
        var home = session.HomeDirectory();
        var entries = await ListAsync(session, home);
        Session = session;
        Show(home, entries);
    }

    /// <summary>Back to the local disk, in the home folder.</summary>
    public void Disconnect()
    {
        Session = null;
        Navigate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    private async Task ListRemoteAsync(IFileTransferSession session, string path)
    {
        var entries = await ListAsync(session, path);
        // A listing that arrives after the pane was disconnected is dropped.
        if (Session == session) Show(path, entries);
    }

    private static async Task<List<LocalEntryViewModel>> ListAsync(IFileTransferSession session, string path)
    {
        var entries = (await session.ListDirectoryAsync(path)).Select(LocalEntryViewModel.From).ToList();
        if (path.TrimEnd('/').Length > 0)
            entries.Insert(0, new LocalEntryViewModel { Name = "..", FullPath = CommanderWindow.RemoteParent(path), IsDirectory = true, IsParent = true });
        return entries;
    }

    public void ToggleHidden() => ShowHidden = !ShowHidden;

    public void SortBy(PaneSortColumn column)
    {
        _sortDescending = column == _sortColumn && !_sortDescending;
        SortColumn = column;
    }

    /// <summary>A folder the OS granted access to, with everything beneath it.</summary>
    public void GrantFolder(string path) => _granted.Add(path);

    private async Task AskForAccessAsync(string path)
    {
        // Inside a granted folder the refusal is the file system's own, and asking again can't help.
        if (RequestAccessAsync is null || _granted.Any(g => path.StartsWith(g, StringComparison.Ordinal))) return;
        if (await RequestAccessAsync(path) is { } picked) Navigate(picked);
    }

    private void Show(string path, List<LocalEntryViewModel> entries)
    {
        // Going up selects the folder we came from; a refresh keeps the selected name.
        var from = CurrentPath;
        var keep = path == from ? SelectedEntry?.Name : null;
        _all = entries;
        CurrentPath = path;
        _selectedEntry = null;
        Rebuild();
        SelectedEntry = Entries.FirstOrDefault(e => !e.IsParent && (e.FullPath == from || e.Name == keep)) ?? Entries.FirstOrDefault();
        // Raised on every listing, so a refresh of the same folder counts too.
        Changed(nameof(CurrentPath));
    }

    private void Rebuild()
    {
        var selected = _selectedEntry;
        var rows = _all.Where(e => !e.IsParent
            && (_showHidden || !e.Name.StartsWith('.'))
            && e.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)).ToList();
        rows.Sort(Compare);
        Entries.Clear();
        foreach (var parent in _all.Where(e => e.IsParent)) Entries.Add(parent);
        foreach (var row in rows) Entries.Add(row);
        SelectedEntry = selected is not null && Entries.Contains(selected) ? selected : Entries.FirstOrDefault();
    }

    /// <summary>Folders first whichever the direction, then the sort column, then the name.</summary>
    private int Compare(LocalEntryViewModel a, LocalEntryViewModel b)
    {
        if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
        var c = _sortColumn switch
        {
            PaneSortColumn.Size => a.Size.CompareTo(b.Size),
            PaneSortColumn.Date => a.Modified.CompareTo(b.Modified),
            _ => 0,
        };
        if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        return _sortDescending ? -c : c;
    }
}
