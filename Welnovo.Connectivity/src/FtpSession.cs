/*
 * Runs FTP, or FTPS with explicit TLS, over FluentFTP's async client. ConnectAsync must succeed
 * first: every remote operation goes through EnsureConnected, which throws
 * InvalidOperationException when there is no connected client. Directory transfers walk the tree
 * recursively and transfer one file at a time. Downloads take their entries from
 * ListDirectoryAsync, which drops dot entries and sorts directories first. Byte progress is
 * adapted from FluentFTP's progress type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using Welnovo.Core.Model;

namespace Welnovo.Connectivity
{
    /// <summary>FTP / FTPS file-transfer session. Shares the <see cref="SftpSession"/>
    /// shape via <see cref="IFileTransferSession"/> so the Files tab is protocol-agnostic.</summary>
    public sealed class FtpSession : IFileTransferSession
    {
        /// <summary>
        /// Fixed at construction; true selects FtpEncryptionMode.Explicit.
        /// </summary>
        private readonly bool _useFtps;
        private AsyncFtpClient? _client;
        private string _home = "/";

        public FtpSession(bool useFtps = false) => _useFtps = useFtps;

        public bool IsConnected => _client?.IsConnected == true;

        public async Task ConnectAsync(SshConnectionOptions opts, CancellationToken ct = default)
        {
            var client = new AsyncFtpClient(opts.Host, opts.Username, opts.Password ?? string.Empty, opts.Port);
            client.Config.EncryptionMode = _useFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            client.Config.ValidateAnyCertificate = false;
            // The TimeSpan is converted to whole milliseconds, dropping any fraction.
            client.Config.ConnectTimeout = (int)opts.ConnectTimeout.TotalMilliseconds;
            try { await client.Connect(ct); }
            catch { client.Dispose(); throw; }
            // The client is stored only after Connect succeeds, so IsConnected stays false when
            // connecting throws; a client from an earlier connect is released.
            _client?.Dispose();
            _client = client;
            // Failing to read the working directory does not fail the connect; the home directory
            // falls back to "/".
            try { _home = await client.GetWorkingDirectory(ct); } catch { _home = "/"; }
        }

        public string HomeDirectory() => string.IsNullOrEmpty(_home) ? "/" : _home;

        public async Task<IReadOnlyList<SftpFileEntry>> ListDirectoryAsync(string path, CancellationToken ct = default)
        {
            EnsureConnected();
            var items = await _client!.GetListing(path, ct);
            var list = new List<SftpFileEntry>();
            foreach (var it in items)
            {
                // Skipping "." and ".." keeps DownloadDirectoryAsync from recursing into the same
                // or the parent directory.
                if (it.Name is "." or "..") continue;
                bool dir = it.Type == FtpObjectType.Directory;
                list.Add(new SftpFileEntry
                {
                    Name = it.Name,
                    FullPath = it.FullName,
                    IsDirectory = dir,
                    Size = it.Size,
                    LastModified = it.Modified,
                    Permissions = dir ? "d" : "-",
                });
            }
            // Directories come before files, then names compare case-insensitively; for example
            // file "b.txt", directory "Alpha" and file "a.txt" sort as Alpha, a.txt, b.txt.
            list.Sort((a, b) => a.IsDirectory == b.IsDirectory
                ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                : a.IsDirectory ? -1 : 1);
            return list;
        }

        public async Task DownloadFileAsync(string remotePath, string localPath,
            IProgress<ulong>? progress = null, CancellationToken ct = default)
        {
            EnsureConnected();
            // FluentFTP takes the local path first; an existing local file is overwritten and no
            // verification is run.
            await _client!.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite,
                FtpVerify.None, Adapt(progress), ct);
        }

        public async Task DownloadDirectoryAsync(string remotePath, string localPath, CancellationToken ct = default)
        {
            // The local folder is created before listing, so it exists even if the listing then
            // throws because the session is not connected.
            Directory.CreateDirectory(localPath);
            var entries = await ListDirectoryAsync(remotePath, ct);
            foreach (var e in entries)
            {
                ct.ThrowIfCancellationRequested();
                var dest = Path.Combine(localPath, e.Name);
                // Names come from the server. With localPath "/dl", a name "../x" resolves to
                // "/x", which is not under "/dl/", so that entry is skipped.
                if (!IsUnderDirectory(localPath, dest)) continue;
                if (e.IsDirectory) await DownloadDirectoryAsync(e.FullPath, dest, ct);
                else await DownloadFileAsync(e.FullPath, dest, null, ct);
            }
        }

        public async Task UploadFileAsync(string localPath, string remotePath,
            IProgress<ulong>? progress = null, CancellationToken ct = default)
        {
            EnsureConnected();
            // Because createRemoteDir is false, the remote parent must already exist;
            // UploadDirectoryAsync creates it before uploading into it.
            await _client!.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite,
                createRemoteDir: false, FtpVerify.None, Adapt(progress), ct);
        }

        public async Task UploadDirectoryAsync(string localPath, string remotePath, CancellationToken ct = default)
        {
            EnsureConnected();
            // The true argument asks FluentFTP to create any missing parent directories as well.
            await _client!.CreateDirectory(remotePath, true, ct);
            foreach (var f in Directory.EnumerateFileSystemEntries(localPath))
            {
                ct.ThrowIfCancellationRequested();
                // Joins with '/' after trimming a trailing one; "/srv/" and "a.txt" give
                // "/srv/a.txt".
                var dest = remotePath.TrimEnd('/') + "/" + Path.GetFileName(f);
                if (Directory.Exists(f)) await UploadDirectoryAsync(f, dest, ct);
                else await UploadFileAsync(f, dest, null, ct);
            }
        }

        public async Task DeleteAsync(string remotePath, bool isDirectory, CancellationToken ct = default)
        {
            EnsureConnected();
            if (isDirectory) await _client!.DeleteDirectory(remotePath, ct);
            else await _client!.DeleteFile(remotePath, ct);
        }

        public async Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
        {
            EnsureConnected();
            await _client!.Rename(oldPath, newPath, ct);
        }

        public async Task CreateDirectoryAsync(string path, CancellationToken ct = default)
        {
            EnsureConnected();
            await _client!.CreateDirectory(path, ct);
        }

        public async Task ChangePermissionsAsync(string path, short mode, CancellationToken ct = default)
        {
            EnsureConnected();
            // SetFilePermissions expects the mode rendered as octal digits, e.g. "rwxr-xr-x" -> 755.
            var octal = Convert.ToInt32(Convert.ToString(mode, 8));
            // Mode 493 (octal 0755) becomes the string "755", then the integer 755.
            await _client!.SetFilePermissions(path, octal, ct);
        }

        private static bool IsUnderDirectory(string baseDir, string candidate)
        {
            // Both paths are made absolute, and the root gets a trailing separator so "/dl" does
            // not match "/dl2/x". Comparison ignores case only on Windows.
            var root = Path.GetFullPath(baseDir);
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(candidate);
            return full.StartsWith(root,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Reports only TransferredBytes; a null reporter yields null, so FluentFTP gets no
        /// progress callback.
        /// </summary>
        private static IProgress<FtpProgress>? Adapt(IProgress<ulong>? outer)
            => outer == null ? null : new Progress<FtpProgress>(p => outer.Report((ulong)p.TransferredBytes));

        private void EnsureConnected()
        {
            if (_client?.IsConnected != true)
                throw new InvalidOperationException("FTP session is not connected.");
        }

        public void Dispose()
        {
            // Dispose errors are swallowed and the field cleared, so IsConnected turns false and
            // later operations throw from EnsureConnected.
            try { _client?.Dispose(); } catch { }
            _client = null;
        }
    }
}
