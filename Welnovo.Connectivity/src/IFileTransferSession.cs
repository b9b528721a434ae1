using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Welnovo.Connectivity
{
    /// <summary>
    /// Protocol-agnostic file-transfer session. Implemented by
    /// <see cref="SftpSession"/> (SSH.NET) and <see cref="FtpSession"/> (FluentFTP) so the
    /// Files tab can be reused for <c>FileTransfer</c>-kind connections without caring
    /// which wire protocol is underneath.
    /// </summary>
    public interface IFileTransferSession : IDisposable
    {
        /// <summary>
        /// Stays false until ConnectAsync succeeds and after Dispose.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// The SSH-named options are reused by every protocol; FTP reads only host, port,
        /// credentials and timeout.
        /// </summary>
        Task ConnectAsync(SshConnectionOptions opts, CancellationToken ct = default);

        /// <summary>
        /// Returns the directory recorded at connect, never an empty string.
        /// </summary>
        string HomeDirectory();

        /// <summary>
        /// Entries exclude "." and "..", and directories come before files.
        /// </summary>
        Task<IReadOnlyList<SftpFileEntry>> ListDirectoryAsync(string path, CancellationToken ct = default);

        Task DownloadFileAsync(string remotePath, string localPath,
            IProgress<ulong>? progress = null, CancellationToken ct = default);

        /// <summary>
        /// Entries whose local path would fall outside localPath are skipped rather than written.
        /// </summary>
        Task DownloadDirectoryAsync(string remotePath, string localPath, CancellationToken ct = default);

        /// <summary>
        /// Progress reports the cumulative bytes transferred, not a per-chunk delta.
        /// </summary>
        Task UploadFileAsync(string localPath, string remotePath,
            IProgress<ulong>? progress = null, CancellationToken ct = default);

        Task UploadDirectoryAsync(string localPath, string remotePath, CancellationToken ct = default);

        /// <summary>
        /// isDirectory picks the delete command, so the caller must pass the entry's true kind.
        /// </summary>
        Task DeleteAsync(string remotePath, bool isDirectory, CancellationToken ct = default);

        Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default);

        Task CreateDirectoryAsync(string path, CancellationToken ct = default);

        /// <summary>
        /// Change Unix-style permissions of a remote path (e.g. 0755). Implementations throw
        /// if the server rejects the change or the command is not supported.
        /// </summary>
        Task ChangePermissionsAsync(string path, short mode, CancellationToken ct = default);

        /// <summary>
        /// True when the session can stream a directory back as a single archive.
        /// Callers must check this before calling <see cref="DownloadArchiveAsync"/>.
        /// </summary>
        bool SupportsArchiveDownload => false;

        /// <summary>Stream a remote directory back as a single archive.</summary>
        Task DownloadArchiveAsync(string remotePath, string localArchivePath,
            IProgress<ulong>? progress = null, CancellationToken ct = default)
            => throw new NotSupportedException("Archive download is not supported for this protocol.");
    }
}
