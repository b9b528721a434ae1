/*
 * Shows a properties window for one file or folder, built either from a transfer-panel entry or
 * from a local path, and fills the name, type, size and date labels. When permission bits are
 * known, nine checkboxes mirror them and the octal label is rebuilt from the checkboxes on every
 * change. Apply reads the checkboxes back and sends the mode through the remote session if one was
 * given, otherwise to the local file. For local paths on non-Windows systems, owner and group come
 * from running `stat` on a background task and are posted to the UI thread later. `_path` and
 * `_remote` are set once by the constructors and read by the handlers.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.IO;
using System.Runtime.InteropServices;
using Welnovo.UI.ViewModels;

namespace Welnovo.Commander.Views;

public partial class PropertiesDialog : Window
{
    /// <summary>
    /// Only the entry constructor sets this; when non-null, OnApply sends the change through the
    /// session instead of the local file system.
    /// </summary>
    private readonly Welnovo.Connectivity.IFileTransferSession? _remote;

    public PropertiesDialog()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Stays empty if only the parameterless constructor runs.
    /// </summary>
    private readonly string _path = string.Empty;

    // From a transfer-panel entry — real mtime + chmod.
    public PropertiesDialog(Welnovo.UI.ViewModels.LocalEntryViewModel entry,
        Welnovo.Connectivity.IFileTransferSession? session) : this()
    {
        _path = entry.FullPath;
        _remote = session;
        NameVal.Text = entry.Name;
        PathVal.Text = entry.FullPath;
        TypeVal.Text = entry.IsSymlink ? "Symbolic link → " + entry.LinkTarget : entry.IsDirectory ? "Folder" : "File";
        SizeVal.Text = entry.IsDirectory ? "—" : string.IsNullOrEmpty(entry.SizeText) ? "—" : entry.SizeText;
        ModVal.Text = string.IsNullOrEmpty(entry.DateText) ? "—" : entry.DateText;
        CreatedVal.Text = "—";
        OwnerVal.Text = "—";
        GroupVal.Text = "—";

        UnixSection.IsVisible = true;
        // Mode 0 means no bits were reported. The mask 511 (octal 777) keeps only the rwx bits, so
        // octal 100644 becomes 644.
        if (entry.Mode != 0)
        {
            SetChecks((UnixFileMode)(entry.Mode & 511));
            ApplyBtn.IsVisible = true;    // chmod runs on the remote
        }
        else
        {
            ApplyBtn.IsVisible = false;   // older peer: display-only
            OctalText.Text = "Permissions not reported by this protocol.";
        }
    }

    public PropertiesDialog(string path, bool isDirectory) : this()
    {
        _path = path;
        // Trimming the trailing separator makes "/home/user/" yield "user"; for "/" the name comes
        // out empty and the full path is shown instead.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        NameVal.Text = string.IsNullOrEmpty(name) ? path : name;
        PathVal.Text = path;

        string? linkTarget = null;
        try
        {
            // LinkTarget is null for ordinary entries; any exception is swallowed, so an
            // unreadable path is still labelled File or Folder.
            linkTarget = isDirectory ? new DirectoryInfo(path).LinkTarget : new FileInfo(path).LinkTarget;
        }
        catch { }

        TypeVal.Text = !string.IsNullOrEmpty(linkTarget)
            ? "Symbolic link → " + linkTarget
            : isDirectory ? "Folder" : "File";

        try
        {
            if (isDirectory)
            {
                SizeVal.Text = "—";
            }
            else
            {
                var fi = new FileInfo(path);
                // For example, 1536 bytes shows as "1.5 KB (1,536 B)", with the group separator
                // taken from the current culture.
                SizeVal.Text = $"{FormatSize(fi.Length)} ({fi.Length:N0} B)";
            }
        }
        catch { SizeVal.Text = "—"; }
        try { ModVal.Text = File.GetLastWriteTime(path).ToString("dd.MM.yyyy HH:mm:ss"); } catch { ModVal.Text = "—"; }
        try { CreatedVal.Text = File.GetCreationTime(path).ToString("dd.MM.yyyy HH:mm:ss"); } catch { CreatedVal.Text = "—"; }

        // The permission section and Apply appear only off Windows, where File.GetUnixFileMode is
        // supported.
        var unix = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        UnixSection.IsVisible = unix;
        ApplyBtn.IsVisible = unix;
        if (unix)
        {
            // If the mode can't be read, Apply is hidden as well, so the unchecked defaults can
            // never be written back.
            try { SetChecks(File.GetUnixFileMode(path)); }
            catch { UnixSection.IsVisible = false; ApplyBtn.IsVisible = false; }
            // Not awaited, so the dialog opens at once and owner and group fill in when `stat`
            // returns.
            LoadOwnerAsync();
        }
    }

    private void SetChecks(UnixFileMode m)
    {
        OR.IsChecked = m.HasFlag(UnixFileMode.UserRead);
        OW.IsChecked = m.HasFlag(UnixFileMode.UserWrite);
        OX.IsChecked = m.HasFlag(UnixFileMode.UserExecute);
        GR.IsChecked = m.HasFlag(UnixFileMode.GroupRead);
        GW.IsChecked = m.HasFlag(UnixFileMode.GroupWrite);
        GX.IsChecked = m.HasFlag(UnixFileMode.GroupExecute);
        TR.IsChecked = m.HasFlag(UnixFileMode.OtherRead);
        TW.IsChecked = m.HasFlag(UnixFileMode.OtherWrite);
        TX.IsChecked = m.HasFlag(UnixFileMode.OtherExecute);
        UpdateOctal();
    }

    /// <summary>
    /// Only `== true` adds a bit, so an indeterminate (null) checkbox counts as unchecked.
    /// </summary>
    private UnixFileMode CurrentMode()
    {
        UnixFileMode m = UnixFileMode.None;
        if (OR.IsChecked == true) m |= UnixFileMode.UserRead;
        if (OW.IsChecked == true) m |= UnixFileMode.UserWrite;
        if (OX.IsChecked == true) m |= UnixFileMode.UserExecute;
        if (GR.IsChecked == true) m |= UnixFileMode.GroupRead;
        if (GW.IsChecked == true) m |= UnixFileMode.GroupWrite;
        if (GX.IsChecked == true) m |= UnixFileMode.GroupExecute;
        if (TR.IsChecked == true) m |= UnixFileMode.OtherRead;
        if (TW.IsChecked == true) m |= UnixFileMode.OtherWrite;
        if (TX.IsChecked == true) m |= UnixFileMode.OtherExecute;
        return m;
    }

    private void UpdateOctal()
    {
        // Written in base 8 and padded to three digits: user rw, group r and other r give 420,
        // shown as "644".
        if (OctalText != null)
            OctalText.Text = "Octal: " + Convert.ToString((int)CurrentMode() & 511, 8).PadLeft(3, '0');
    }

    private void OnChanged(object? sender, RoutedEventArgs e) { UpdateOctal(); }

    /// <summary>
    /// An async void handler, so every failure, remote or local, is caught here and shown in the
    /// octal label.
    /// </summary>
    private async void OnApply(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_remote is not null)
                await _remote.ChangePermissionsAsync(_path, (short)((int)CurrentMode() & 511));
            else
                File.SetUnixFileMode(_path, CurrentMode());
            // Rewriting the label first clears any earlier "chmod failed" text before the tick is
            // appended.
            UpdateOctal();
            OctalText.Text += "  ✓ applied";
        }
        catch (Exception ex) { OctalText.Text = "chmod failed: " + ex.Message; }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async System.Threading.Tasks.Task LoadOwnerAsync()
    {
        // Off the UI thread: `stat` is spawned in a background task.
        var (owner, group) = await System.Threading.Tasks.Task.Run(() => ReadOwnerGroup(_path));
        // Label updates are routed through the UI dispatcher, whatever thread the await resumes
        // on.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            OwnerVal.Text = owner;
            GroupVal.Text = group;
        });
    }

    private static (string Owner, string Group) ReadOwnerGroup(string path)
    {
        try
        {
            var mac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            var psi = new System.Diagnostics.ProcessStartInfo("stat")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // BSD `stat` on macOS takes -f with %Su:%Sg, while GNU `stat` takes -c with %U:%G;
            // both print "owner:group".
            psi.ArgumentList.Add(mac ? "-f" : "-c");
            psi.ArgumentList.Add(mac ? "%Su:%Sg" : "%U:%G");
            psi.ArgumentList.Add(path);
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return ("—", "—");
            var o = p.StandardOutput.ReadToEnd().Trim();
            // Output is read to the end before waiting, so a full pipe can't stall the child; the
            // wait is then capped at two seconds.
            p.WaitForExit(2000);
            // A limit of 2 keeps any further colons in the group part. Output without a colon
            // becomes the owner, with the group shown as "—".
            var parts = o.Split(':', 2);
            return parts.Length == 2 ? (parts[0], parts[1]) : (string.IsNullOrEmpty(o) ? "—" : o, "—");
        }
        catch { return ("—", "—"); }
    }

    /// <summary>
    /// Steps in powers of 1024 with one decimal: 5,242,880 gives "5.0 MB". GB is the largest unit.
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024.0 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }
}
