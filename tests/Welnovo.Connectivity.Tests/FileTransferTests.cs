using System.Formats.Tar;
using System.IO.Compression;
using Amazon.S3;
using Renci.SshNet.Common;
using Xunit;

namespace Welnovo.Connectivity.Tests;

public sealed class FileTransferTests
{
    /// <summary>Upload a file and a folder, list, download both back, rename, then delete.</summary>
    private static async Task<string> RoundTrip(IFileTransferSession s, string dir)
    {
        var local = Servers.LocalTree();
        await s.CreateDirectoryAsync(dir);
        await s.UploadFileAsync(Path.Combine(local, "a.txt"), dir + "/a.txt");
        await s.UploadDirectoryAsync(local, dir + "/tree");

        var parent = dir[..dir.LastIndexOf('/')];
        Assert.Contains(await s.ListDirectoryAsync(parent.Length == 0 ? "/" : parent),
            e => e.IsDirectory && e.Name == dir[(dir.LastIndexOf('/') + 1)..]);
        var listed = await s.ListDirectoryAsync(dir);
        Assert.Equal(["tree", "a.txt"], listed.Select(e => e.Name));
        Assert.Equal(5, listed[1].Size);

        var back = Directory.CreateTempSubdirectory("welnovo-back").FullName;
        await s.DownloadFileAsync(dir + "/a.txt", Path.Combine(back, "a.txt"));
        await s.DownloadDirectoryAsync(dir + "/tree", Path.Combine(back, "tree"));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(back, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(back, "tree", "sub", "b.txt")));

        await s.RenameAsync(dir + "/a.txt", dir + "/renamed.txt");
        Assert.Equal(["tree", "renamed.txt"], (await s.ListDirectoryAsync(dir)).Select(e => e.Name));
        return back;
    }

    [Fact]
    public async Task Sftp_FileOperationsPermissionsAndArchive()
    {
        // A host key that the store doesn't hold and no prompt trusts is refused.
        using (var unknown = new SftpSession(new KnownHosts()))
            await Assert.ThrowsAsync<SshConnectionException>(() => unknown.ConnectAsync(Servers.Ssh()));

        using var s = new SftpSession(KnownHosts.WithServerKey());
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.ListDirectoryAsync("/"));
        await s.ConnectAsync(Servers.Ssh());
        var dir = s.HomeDirectory() + "/t-" + Guid.NewGuid().ToString("N");
        var back = await RoundTrip(s, dir);

        await s.ChangePermissionsAsync(dir + "/renamed.txt", 0x1C0);
        var file = (await s.ListDirectoryAsync(dir)).Single(e => e.Name == "renamed.txt");
        Assert.Equal(0x1C0, file.Mode);
        Assert.Equal("-rwx------", file.Permissions);

        var archive = Path.Combine(back, "tree.tar.gz");
        await s.DownloadArchiveAsync(dir + "/tree", archive);
        using (var tar = new TarReader(new GZipStream(File.OpenRead(archive), CompressionMode.Decompress)))
        {
            var names = new List<string>();
            while (tar.GetNextEntry() is { } entry) names.Add(entry.Name.TrimEnd('/'));
            Assert.Contains("tree/sub/b.txt", names);
            Assert.Contains("tree/a.txt", names);
        }

        await s.DeleteAsync(dir + "/renamed.txt", isDirectory: false);
        await s.DeleteAsync(dir + "/tree/sub/b.txt", isDirectory: false);
        await s.DeleteAsync(dir + "/tree/sub", isDirectory: true);
        Assert.Equal(["tree"], (await s.ListDirectoryAsync(dir)).Select(e => e.Name));
    }

    [Fact]
    public async Task Sftp_KeyFileAndAgentLoginsConnect()
    {
        var keyOptions = new SshConnectionOptions { Host = Servers.Host, Port = Servers.SshPort, Username = Servers.User, PrivateKeyPath = Servers.KeyFile };
        using (var withKey = new SftpSession(KnownHosts.WithServerKey()))
        {
            await withKey.ConnectAsync(keyOptions);
            Assert.True(withKey.IsConnected);
        }
        using var withAgent = new SftpSession(KnownHosts.WithServerKey());
        await withAgent.ConnectAsync(new SshConnectionOptions { Host = Servers.Host, Port = Servers.SshPort, Username = Servers.User, UseAgent = true });
        Assert.True(withAgent.IsConnected);
    }

    [Fact]
    public async Task Ftp_FileOperationsAndPermissions()
    {
        using var s = new FtpSession();
        await s.ConnectAsync(Servers.Ftp());
        var name = "t-" + Guid.NewGuid().ToString("N");
        await RoundTrip(s, "/" + name);

        // An existing local file is replaced, whether shorter or longer than the remote one.
        var local = Path.Combine(Directory.CreateTempSubdirectory("welnovo-ftp").FullName, "x.txt");
        foreach (var old in new[] { "XY", "0123456789" })
        {
            File.WriteAllText(local, old);
            await s.DownloadFileAsync($"/{name}/renamed.txt", local);
            Assert.Equal("alpha"u8.ToArray(), File.ReadAllBytes(local));
        }

        await s.ChangePermissionsAsync($"/{name}/renamed.txt", 0x1C0);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            File.GetUnixFileMode(Path.Combine(Servers.FtpRoot, name, "renamed.txt")));

        await s.DeleteAsync($"/{name}/renamed.txt", isDirectory: false);
        await s.DeleteAsync($"/{name}/tree", isDirectory: true);
        Assert.Empty(await s.ListDirectoryAsync("/" + name));
    }

    [Fact]
    public async Task S3_FoldersArePrefixesThatRenameAndDeleteWhole()
    {
        var bucket = "t-" + Guid.NewGuid().ToString("N");
        using (var admin = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Servers.S3Url, ForcePathStyle = true }))
            await admin.PutBucketAsync(bucket);

        var login = new SshConnectionOptions { Host = Servers.S3Url, Username = "test", Password = "test" };
        using (var missing = new S3Session("us-east-1", bucket + "-missing"))
        {
            await Assert.ThrowsAnyAsync<AmazonS3Exception>(() => missing.ConnectAsync(login));
            Assert.False(missing.IsConnected);
        }

        using var s = new S3Session("us-east-1", bucket);
        await s.ConnectAsync(login);
        await RoundTrip(s, "/docs");

        await s.RenameAsync("/docs", "/moved");
        Assert.Equal(["moved"], (await s.ListDirectoryAsync("/")).Select(e => e.Name));
        Assert.Equal(["sub", "a.txt"], (await s.ListDirectoryAsync("/moved/tree")).Select(e => e.Name));

        await s.DeleteAsync("/moved", isDirectory: true);
        Assert.Empty(await s.ListDirectoryAsync("/"));
    }
}
