using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Welnovo.Commander.Views;
using Welnovo.Connectivity.Tests;
using Welnovo.UI.Services;
using Xunit;
using static Welnovo.Commander.Tests.TestApp;

namespace Welnovo.Commander.Tests;

public sealed class RemotePaneTests
{
    [AvaloniaFact]
    public async Task Sftp_PaneBrowsesCopiesBothWaysRenamesChmodsPacksAndDisconnects()
    {
        var local = Tree();
        var w = Open(local);
        Press(w, Key.Tab);
        // The unknown host key is put to the user: Cancel refuses it, Connect trusts it.
        foreach (var trust in new[] { false, true })
        {
            var connecting = w.ConnectActiveAsync(new ConnectResult(RemoteProtocol.Sftp, Servers.Ssh(), "", ""));
            await AnswerHostKey(trust);
            await Until(() => connecting.IsCompleted);
            Assert.Equal(trust, w.Right.IsRemote);
        }
        var home = w.Right.CurrentPath;
        Assert.StartsWith("/", home);
        var folder = "up-" + Guid.NewGuid().ToString("N")[..8];

        // Upload: F5 from the local pane.
        Press(w, Key.Tab);
        Directory.Move(Path.Combine(local, "a"), Path.Combine(local, folder));
        w.Left.Refresh();
        Select(w.Left, folder);
        Press(w, Key.F5);
        await Until(() => w.Right.Entries.Any(e => e.Name == folder));

        // Into it and back out through "..", then download it into an empty local folder.
        Press(w, Key.Tab);
        Select(w.Right, folder);
        Press(w, Key.Enter);
        await Until(() => w.Right.CurrentPath == home + "/" + folder);
        Assert.Equal(["..", "deep", "x.txt"], w.Right.Entries.Select(e => e.Name));
        Press(w, Key.Back);
        await Until(() => w.Right.CurrentPath == home);
        var back = Directory.CreateTempSubdirectory("welnovo-down").FullName;
        w.Left.Navigate(back);
        Select(w.Right, folder);
        Press(w, Key.F5);
        await Until(() => File.Exists(Path.Combine(back, folder, "deep", "y.txt")));

        // Rename on the server.
        Press(w, Key.F6, RawInputModifiers.Shift);
        await AnswerPrompt(folder + "-r");
        await Until(() => w.Right.SelectedEntry?.Name == folder + "-r");

        // Properties: Apply changes the mode on the server.
        Press(w, Key.Enter, RawInputModifiers.Alt);
        var props = (PropertiesDialog)await Dialog(x => x is PropertiesDialog);
        Assert.True(props.ApplyBtn.IsVisible);
        props.GW.IsChecked = true;
        props.ApplyBtn.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => props.OctalText.Text!.Contains("applied"));
        props.Close();
        w.Right.Refresh();
        await Until(() => (w.Right.Entries.Single(e => e.Name == folder + "-r").Mode & 0x10) != 0);

        // Pack: the folder comes down as one .tar.gz into the local pane.
        Select(w.Right, folder + "-r");
        Press(w, Key.F5, RawInputModifiers.Alt);
        await Until(() => File.Exists(Path.Combine(back, folder + "-r.tar.gz")));

        Press(w, Key.F, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.False(w.Right.IsRemote);
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), w.Right.CurrentPath);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Ftp_PaneListsTheServersFolderButPacksAndExtractsNothing()
    {
        File.WriteAllText(Path.Combine(Servers.FtpRoot, "listed-" + Environment.ProcessId + ".txt"), "hi");
        var w = Open(Tree());
        await w.ConnectActiveAsync(new ConnectResult(RemoteProtocol.Ftp, Servers.Ftp(), "", ""));
        Assert.True(w.Left.IsRemote);
        Assert.Contains(w.Left.Entries, e => e.Name == "listed-" + Environment.ProcessId + ".txt" && e.Size == 2);

        // Packing and extracting stay between local panes.
        Press(w, Key.Tab);
        Select(w.Right, "c.txt");
        Press(w, Key.F5, RawInputModifiers.Alt);
        Assert.Equal("Archives are packed into a local pane.", w.StatusText.Text);
        Press(w, Key.F9, RawInputModifiers.Alt);
        Assert.Equal("Archives are extracted only between local panes.", w.StatusText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task WrongPassword_LeavesThePaneLocalAndSaysWhy()
    {
        var root = Tree();
        var w = Open(root);
        var connecting = w.ConnectActiveAsync(new ConnectResult(RemoteProtocol.Sftp, Servers.Ssh("wrong"), "", ""));
        await AnswerHostKey(true);
        await Until(() => connecting.IsCompleted);
        Assert.False(w.Left.IsRemote);
        Assert.Equal(root, w.Left.CurrentPath);
        Assert.StartsWith($"Connecting to {Servers.Host} failed", w.StatusText.Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ConnectDialog_KeepsAnEmptyHostOpenAndReturnsTheS3Settings()
    {
        var owner = Open(Tree());
        var dialog = new ConnectDialog();
        var result = dialog.ShowDialog<ConnectResult?>(owner);
        Dispatcher.UIThread.RunJobs();
        Press(dialog, Key.Enter);
        Assert.False(result.IsCompleted);
        dialog.ProtocolBox.SelectedIndex = 3;
        Assert.Equal("Service URL:", dialog.HostLabel.Text);
        dialog.HostBox.Text = "http://127.0.0.1:9000";
        dialog.UserBox.Text = "key";
        dialog.PasswordBox.Text = "secret";
        dialog.BucketBox.Text = "docs";
        Press(dialog, Key.Enter);
        var r = (await result)!;
        Assert.Equal((RemoteProtocol.S3, "http://127.0.0.1:9000", "key", "secret", "docs", "us-east-1"),
            (r.Protocol, r.Options.Host, r.Options.Username, r.Options.Password, r.Bucket, r.Region));
        owner.Close();
    }
}
