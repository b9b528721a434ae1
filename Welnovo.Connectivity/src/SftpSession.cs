/*
 * Implements a file-transfer session over SSH.NET's SFTP client. Connect builds the authentication
 * methods and a client, then checks the server's host key against the known-hosts store or the
 * OnVerifyHostKey callback, keeping the options and the accepted fingerprint. Listing, transfer,
 * delete, rename, mkdir and chmod first require a live client through EnsureConnected, and most of
 * them run the blocking SSH.NET call on the thread pool. Directory download and upload recurse
 * entry by entry, and download refuses any entry name that would land outside the local target.
 * Archive download opens a second SSH connection from the stored options, trusts only the stored
 * fingerprint, and streams remote tar output into a local file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Welnovo.Core;
using Welnovo.Core.Model;

namespace Welnovo.Connectivity;

/// <summary>Controls SFTP (Renci.SshNet).</summary>
public sealed class SftpSession : IFileTransferSession
{
    /// <summary>
    /// When null, Find is skipped so Classify receives null, and a TrustAndRemember answer is not
    /// persisted anywhere.
    /// </summary>
    private readonly IKnownHostsStore? _knownHosts;
    private SftpClient? _client;
    /// <summary>
    /// Set before the client connects, so it stays set even if Connect throws; DownloadArchiveAsync
    /// checks only this field, not the SFTP connection.
    /// </summary>
    private SshConnectionOptions? _opts;
    // The fingerprint trusted at connect; the archive download's own connection accepts only it.
    private string? _hostKey;

    public SftpSession(IKnownHostsStore? knownHosts = null) { _knownHosts = knownHosts; }

    /// <summary>Asked about unknown and changed host keys; without it they are rejected.</summary>
    public Func<HostKeyPrompt, HostKeyPromptResult>? OnVerifyHostKey { get; set; }

    /// <summary>
    /// False before any Connect and after Dispose, because _client is then null.
    /// </summary>
    public bool IsConnected => _client?.IsConnected ?? false;

    /// <summary>
    /// Offers every configured method in the order agent, key file, password. UseAgent makes the
    /// agent mandatory: an agent with no keys throws here instead of falling back. An empty key
    /// path is skipped, but an empty password still counts because only null is tested.
    /// </summary>
    private static ConnectionInfo BuildConnectionInfo(SshConnectionOptions opts)
    {
        var methods = new List<AuthenticationMethod>();

        if (opts.UseAgent)
        {
            var agentAuth = SshAgentAuth.TryBuild(opts.Username)
                ?? throw new InvalidOperationException(
                    "SSH agent (Pageant/KeePassXC) neběží nebo nemá žádný klíč.");
            methods.Add(agentAuth);
        }
        if (!string.IsNullOrEmpty(opts.PrivateKeyPath))
        {
            var keyPath = KeyPathResolver.Resolve(opts.PrivateKeyPath);
            // A null or empty passphrase opens the key without one.
            var keyFile = string.IsNullOrEmpty(opts.PrivateKeyPassphrase)
                ? new PrivateKeyFile(keyPath)
                : new PrivateKeyFile(keyPath, opts.PrivateKeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(opts.Username, keyFile));
        }
        if (opts.Password is not null)
        {
            methods.Add(new PasswordAuthenticationMethod(opts.Username, opts.Password));
        }
        if (methods.Count == 0)
            throw new InvalidOperationException("Není zadáno heslo, klíč ani agent.");

        // The collection expression copies the list into the array that ConnectionInfo takes.
        return new ConnectionInfo(opts.Host, opts.Port, opts.Username, [.. methods])
        {
            Timeout = opts.ConnectTimeout,
        };
    }

    public void Connect(SshConnectionOptions opts)
    {
        _opts = opts;
        // Each call builds a fresh client from the given options.
        _client = new SftpClient(BuildConnectionInfo(opts));
        if (opts.KeepAliveSeconds > 0)
            _client.KeepAliveInterval = System.TimeSpan.FromSeconds(opts.KeepAliveSeconds);
        // The per-operation timeout is fixed at 30 seconds and is not taken from the options.
        _client.OperationTimeout = System.TimeSpan.FromSeconds(30);
        // Subscribed before Connect so the check runs during the handshake; the lambda captures
        // this call's options.
        _client.HostKeyReceived += (_, e) => VerifyHostKey(opts, e);
        _client.Connect();
    }

    /// <summary>
    /// The token only stops the work from starting; once Connect is running it is not interrupted.
    /// </summary>
    public Task ConnectAsync(SshConnectionOptions opts, CancellationToken ct = default) =>
        Task.Run(() => Connect(opts), ct);

    private void VerifyHostKey(SshConnectionOptions o, HostKeyEventArgs e)
    {
        // A stored matching key yields TrustOnce without prompting. Any other case asks the
        // callback, and a missing callback or a null reply means Reject. Only TrustAndRemember
        // writes to the store, and any answer except Reject lets the handshake continue.
        var cls = HostKeyPolicy.Classify(_knownHosts?.Find(o.Host, o.Port, e.HostKeyName), e.FingerPrintSHA256);
        var answer = cls == HostKeyClassification.KnownMatch
            ? HostKeyPromptResult.TrustOnce
            : OnVerifyHostKey?.Invoke(new HostKeyPrompt
            {
                Host = o.Host,
                Port = o.Port,
                KeyAlgorithm = e.HostKeyName,
                FingerprintSha256 = e.FingerPrintSHA256,
                IsMismatch = cls == HostKeyClassification.Mismatch
            }) ?? HostKeyPromptResult.Reject;
        if (answer == HostKeyPromptResult.TrustAndRemember)
            _knownHosts?.Upsert(new KnownHost
            {
                Host = o.Host,
                Port = o.Port,
                KeyAlgorithm = e.HostKeyName,
                FingerprintSha256 = e.FingerPrintSHA256
            });
        e.CanTrust = answer != HostKeyPromptResult.Reject;
        // Updated only on acceptance, so a rejected key never becomes the archive connection's
        // expected fingerprint.
        if (e.CanTrust) _hostKey = e.FingerPrintSHA256;
    }

    public string HomeDirectory()
    {
        EnsureConnected();
        return _client!.WorkingDirectory;
    }

    public IReadOnlyList<SftpFileEntry> ListDirectory(string path)
    {
        EnsureConnected();
        var list = new List<SftpFileEntry>();
        foreach (var item in _client!.ListDirectory(path))
        {
            // The server's self and parent entries are dropped so callers see only real children.
            if (item.Name is "." or "..") continue;
            // Packs the nine permission flags into the usual Unix bit layout; for example
            // rwxr-xr-x gives 0x100+0x80+0x40+0x20+0x08+0x04+0x01 = 0x1ED, which is octal 755.
            // Special bits are not included.
            short mode = (short)(
                (item.OwnerCanRead ? 0x100 : 0) | (item.OwnerCanWrite ? 0x80 : 0) | (item.OwnerCanExecute ? 0x40 : 0) |
                (item.GroupCanRead ? 0x020 : 0) | (item.GroupCanWrite ? 0x010 : 0) | (item.GroupCanExecute ? 0x008 : 0) |
                (item.OthersCanRead ? 0x004 : 0) | (item.OthersCanWrite ? 0x002 : 0) | (item.OthersCanExecute ? 0x001 : 0));
            list.Add(new SftpFileEntry
            {
                Name = item.Name,
                FullPath = item.FullName,
                IsDirectory = item.IsDirectory,
                Size = item.Length,
                LastModified = item.LastWriteTime,
                Mode = mode,
                OwnerId = item.UserId,
                GroupId = item.GroupId,
                Permissions = RwxString(item.IsDirectory, mode),
            });
        }
        // Directories come before files, and each group is ordered by name with an ordinal,
        // case-insensitive comparison.
        list.Sort((a, b) => a.IsDirectory == b.IsDirectory
            ? string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase)
            : (a.IsDirectory ? -1 : 1));
        return list;
    }

    public Task<IReadOnlyList<SftpFileEntry>> ListDirectoryAsync(
        string path, CancellationToken ct = default) =>
        Task.Run(() => ListDirectory(path), ct);

    /// <summary>Unix mode as rwx string (e.g. "drwxr-xr-x").</summary>
    public static string RwxString(bool isDir, short mode)
    {
        // One type character plus nine permission characters. The mask 0x100 >> i walks from owner
        // read (i=0) down to others execute (i=8); for example 0x1A4 yields "-rw-r--r--".
        Span<char> s = stackalloc char[10];
        s[0] = isDir ? 'd' : '-';
        const string perms = "rwxrwxrwx";
        for (int i = 0; i < 9; i++)
            s[i + 1] = (mode & (0x100 >> i)) != 0 ? perms[i] : '-';
        return new string(s);
    }

    public async Task DownloadFileAsync(
        string remotePath, string localPath,
        IProgress<ulong>? progress = null, CancellationToken ct = default)
    {
        EnsureConnected();
        // The stream is created before the transfer starts, and progress forwards SSH.NET's byte
        // count unchanged.
        await using var fs = File.Create(localPath);
        await Task.Run(() => _client!.DownloadFile(remotePath, fs,
            bytes => progress?.Report(bytes)), ct);
    }

    public async Task DownloadDirectoryAsync(
        string remotePath, string localPath, CancellationToken ct = default)
    {
        // The local directory is created before the remote listing, so it exists even if listing
        // fails; connection is checked inside ListDirectoryAsync.
        Directory.CreateDirectory(localPath);
        string baseFull = Path.GetFullPath(localPath);
        foreach (var entry in await ListDirectoryAsync(remotePath, ct))
        {
            ct.ThrowIfCancellationRequested();
            // Server-supplied names are resolved against the base; for example base /tmp/out with
            // name "../etc" resolves to /tmp/etc, fails the check and aborts the remaining
            // download.
            var target = Path.GetFullPath(Path.Combine(baseFull, entry.Name));
            if (!IsWithinDirectory(baseFull, target))
                throw new InvalidOperationException("Neplatný název položky: " + entry.Name);
            if (entry.IsDirectory)
                await DownloadDirectoryAsync(entry.FullPath, target, ct);
            else
                await DownloadFileAsync(entry.FullPath, target, null, ct);
        }
    }

    private static bool IsWithinDirectory(string baseFull, string candidateFull)
    {
        // The trailing separator keeps /tmp/outx from matching base /tmp/out, and the strict
        // length test rejects the base itself.
        string prefix = Path.EndsInDirectorySeparator(baseFull)
            ? baseFull
            : baseFull + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return candidateFull.Length > prefix.Length && candidateFull.StartsWith(prefix, comparison);
    }

    public bool SupportsArchiveDownload => true;

    /// <summary>
    /// Archive download: runs <c>tar -czf - &lt;basename&gt;</c> over a separate SSH connection
    /// and streams stdout into the local .tar.gz, with byte-based progress.
    /// </summary>
    public async Task DownloadArchiveAsync(
        string remotePath, string localArchivePath,
        IProgress<ulong>? progress = null, CancellationToken ct = default)
    {
        // Needs only a prior Connect that stored the options, because a separate SSH connection is
        // opened below.
        if (_opts is null) throw new InvalidOperationException("Není připojeno.");

        await Task.Run(() =>
        {
            using var ssh = new SshClient(BuildConnectionInfo(_opts));
            if (_opts.KeepAliveSeconds > 0)
                ssh.KeepAliveInterval = System.TimeSpan.FromSeconds(_opts.KeepAliveSeconds);
            // No known-hosts lookup or prompt here: the new connection succeeds only if the server
            // presents the exact fingerprint accepted for the SFTP session.
            ssh.HostKeyReceived += (_, e) => e.CanTrust = e.FingerPrintSHA256 == _hostKey;
            ssh.Connect();

            // Check tar
            using (var check = ssh.CreateCommand("command -v tar >/dev/null 2>&1 && echo OK"))
                if (!check.Execute().Contains("OK"))
                    throw new InvalidOperationException(
                        "Na vzdáleném serveru není dostupný příkaz 'tar' — komprimované stažení nelze provést. " +
                        "Použij běžné Download (bez komprese).");

            // Running tar from the parent makes the basename the archive's top entry; for example
            // /var/www/site/ runs tar -C '/var/www' -czf - 'site'.
            string parent = PosixParent(remotePath);
            string name = PosixName(remotePath);
            using var cmd = ssh.CreateCommand("tar -C " + ShellQuote(parent) + " -czf - " + ShellQuote(name));
            // Removes the command timeout, since compressing a large tree can stream for a long
            // time.
            cmd.CommandTimeout = System.Threading.Timeout.InfiniteTimeSpan;

            // Starts tar without waiting, so its stdout can be read as it is produced; progress
            // reports cumulative compressed bytes written, not the source size.
            var result = cmd.BeginExecute();
            try
            {
                using var fs = File.Create(localArchivePath);
                var buffer = new byte[81920];
                ulong total = 0;
                int read;
                while ((read = cmd.OutputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked only after a read returns data; the throw reaches
                    // the catch, which removes the partial archive.
                    ct.ThrowIfCancellationRequested();
                    fs.Write(buffer, 0, read);
                    total += (ulong)read;
                    progress?.Report(total);
                }
                // Waits for the command to finish so ExitStatus and Error are final before they
                // are read.
                cmd.EndExecute(result);
            }
            catch
            {
                // Any failure while streaming removes the partial file before the exception
                // propagates.
                TryDelete(localArchivePath);
                throw;
            }

            // A missing exit status is treated as -1 and handled as a failure; stderr is used for
            // the message when it has text.
            int exit = cmd.ExitStatus ?? -1;
            if (exit != 0)
            {
                TryDelete(localArchivePath);
                string err = string.IsNullOrWhiteSpace(cmd.Error) ? $"tar skončil s kódem {cmd.ExitStatus}." : cmd.Error.Trim();
                throw new InvalidOperationException("Komprimované stažení selhalo: " + err);
            }
        }, ct);
    }

    // remote paths are POSIX — parent/basename splitting is by '/', not Path.Combine
    private static string PosixParent(string path)
    {
        // Trailing slashes are removed first; for example "/var/www/site/" gives "/var/www", while
        // "/site", "site" and "/" all give "/".
        string trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        return slash > 0 ? trimmed[..slash] : "/";
    }

    private static string PosixName(string path)
    {
        // For example "/var/www/site/" gives "site"; a path with no slash is returned whole.
        string trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }

    /// <summary>Quotes POSIX path for shell (single quotes).</summary>
    private static string ShellQuote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    private static void TryDelete(string path)
    {
        // Errors are swallowed so cleanup never replaces the exception that triggered it.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
    }

    public async Task UploadFileAsync(
        string localPath, string remotePath,
        IProgress<ulong>? progress = null, CancellationToken ct = default)
    {
        EnsureConnected();
        // The local file is opened before the transfer, and progress forwards SSH.NET's byte
        // count.
        await using var fs = File.OpenRead(localPath);
        await Task.Run(() => _client!.UploadFile(fs, remotePath,
            bytes => progress?.Report(bytes)), ct);
    }

    public async Task UploadDirectoryAsync(
        string localPath, string remotePath, CancellationToken ct = default)
    {
        EnsureConnected();
        // Creates only remotePath itself when missing, not any of its parents.
        if (!_client!.Exists(remotePath))
            _client.CreateDirectory(remotePath);

        foreach (var entry in Directory.EnumerateFileSystemEntries(localPath))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(entry);
            // Remote paths are joined with '/'; a remote root "/" trims to "" and gives "/name".
            var target = remotePath.TrimEnd('/') + "/" + name;
            if (Directory.Exists(entry))
                await UploadDirectoryAsync(entry, target, ct);
            else
                await UploadFileAsync(entry, target, null, ct);
        }
    }

    public Task DeleteAsync(string remotePath, bool isDirectory,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            EnsureConnected();
            // The caller's flag chooses the call; the server entry's type is not checked.
            if (isDirectory) _client!.DeleteDirectory(remotePath);
            else _client!.DeleteFile(remotePath);
        }, ct);

    public Task RenameAsync(string oldPath, string newPath,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            EnsureConnected();
            _client!.RenameFile(oldPath, newPath);
        }, ct);

    public Task CreateDirectoryAsync(string path, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            EnsureConnected();
            _client!.CreateDirectory(path);
        }, ct);

    /// <summary>
    /// The mode uses the same bit layout that ListDirectory produces, so a value read there can be
    /// passed back unchanged.
    /// </summary>
    public Task ChangePermissionsAsync(string path, short mode, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            EnsureConnected();
            // SSH.NET reads the mode as octal digits, e.g. 0x1ED (rwxr-xr-x) -> 755.
            _client!.ChangePermissions(path, Convert.ToInt16(Convert.ToString(mode, 8)));
        }, ct);

    private void EnsureConnected()
    {
        // Throws both when no client exists and when an existing client has lost its connection.
        if (_client?.IsConnected != true)
            throw new InvalidOperationException("SFTP session is not connected.");
    }

    /// <summary>
    /// Only the client is released; the stored options and fingerprint remain, so
    /// DownloadArchiveAsync can still open its own connection afterwards.
    /// </summary>
    public void Dispose()
    {
        _client?.Disconnect();
        _client?.Dispose();
        _client = null;
    }
}
