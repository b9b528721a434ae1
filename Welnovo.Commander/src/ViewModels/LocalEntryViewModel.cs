/*
 * One row of a pane, built from either a local FileSystemInfo or a remote SFTP entry. Both From
 * factories fill the same init-only fields. Afterwards only IsMarked and Thumbnail change, and
 * each raises PropertyChanged so bound views update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using Welnovo.Commander.Views;
using Welnovo.Connectivity;

namespace Welnovo.UI.ViewModels;

/// <summary>One row of a pane: a file, a folder, or the ".." row that leads to the parent.</summary>
public sealed class LocalEntryViewModel : INotifyPropertyChanged
{
    private bool _isMarked;
    private Bitmap? _thumbnail;

    public string Name { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public bool IsDirectory { get; init; }
    public bool IsParent { get; init; }
    public string? LinkTarget { get; init; }
    public bool IsSymlink => LinkTarget is not null;
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    /// <summary>Unix mode bits; 0 where the platform has none.</summary>
    public int Mode { get; init; }

    /// <summary>
    /// The ".." row shows no size, and folders show &lt;DIR&gt; because the local From gives them
    /// Size 0.
    /// </summary>
    public string SizeText => IsParent ? string.Empty : IsDirectory ? "<DIR>" : PropertiesDialog.FormatSize(Size);
    public string DateText => IsParent ? string.Empty : Modified.ToString("dd.MM.yyyy HH:mm");

    public bool IsMarked
    {
        get => _isMarked;
        // Notifies only on a real change, so setting the same mark twice raises the event once.
        set { if (_isMarked != value) { _isMarked = value; Changed(); } }
    }

    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        set { _thumbnail = value; Changed(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Folders get Size 0 and symlinks keep their LinkTarget. On Windows, UnixFileMode is not read
    /// and Mode stays 0.
    /// </summary>
    public static LocalEntryViewModel From(FileSystemInfo info) => new()
    {
        Name = info.Name,
        FullPath = info.FullName,
        IsDirectory = info is DirectoryInfo,
        LinkTarget = info.LinkTarget,
        Size = info is FileInfo file ? file.Length : 0,
        Modified = info.LastWriteTime,
        Mode = OperatingSystem.IsWindows() ? 0 : (int)info.UnixFileMode,
    };

    /// <summary>
    /// Remote entries get no link target, so IsSymlink is false for them. The server's timestamp is
    /// converted to local time so it matches local rows.
    /// </summary>
    public static LocalEntryViewModel From(SftpFileEntry entry) => new()
    {
        Name = entry.Name,
        FullPath = entry.FullPath,
        IsDirectory = entry.IsDirectory,
        Size = entry.Size,
        Modified = entry.LastModified.LocalDateTime,
        Mode = entry.Mode,
    };
}
