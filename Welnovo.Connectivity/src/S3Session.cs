/*
 * Exposes one S3 bucket through the file-transfer interface: paths with leading slashes become
 * object keys, and directories are key prefixes ending in "/". ConnectAsync must succeed before
 * any listing, transfer or change, because each of those goes through EnsureConnected. Listing,
 * recursive delete and directory rename all page through ListObjectsV2 with continuation tokens,
 * and rename copies each key before deleting its source. Directory download and upload recurse one
 * entry at a time, over ListDirectoryAsync results or the local file system.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace Welnovo.Connectivity;

/// <summary>
/// File-transfer session over an S3 bucket: "directories" are key prefixes,
/// listed with a "/" delimiter; rename is copy + delete.
/// </summary>
public sealed class S3Session : IFileTransferSession, IDisposable
{
    private readonly string _region, _bucket;
    /// <summary>
    /// Null until ConnectAsync succeeds, and null again after Dispose; IsConnected and
    /// EnsureConnected read only this field, so "connected" means a client passed the probe, not
    /// that the network is still up.
    /// </summary>
    private AmazonS3Client? _client;

    public S3Session(string region, string bucket)
    {
        _region = region; _bucket = bucket;
    }

    public bool IsConnected => _client is not null;

    public async Task ConnectAsync(SshConnectionOptions opts, CancellationToken ct = default)
    {
        // Path-style addressing puts the bucket in the URL path, so a custom ServiceURL from
        // opts.Host works without per-bucket host names.
        var cfg = new AmazonS3Config { ForcePathStyle = true };
        if (!string.IsNullOrEmpty(opts.Host)) cfg.ServiceURL = opts.Host;
        // Without a custom host the region also picks the endpoint, not only the signing.
        else if (!string.IsNullOrEmpty(_region)) cfg.RegionEndpoint = RegionEndpoint.GetBySystemName(_region);
        // Set whenever a region is given, even with a custom host, so requests are signed for that
        // region.
        if (!string.IsNullOrEmpty(_region))   cfg.AuthenticationRegion = _region;
        // Username serves as the access key and Password as the secret key; a null password
        // becomes an empty string.
        var client = new AmazonS3Client(opts.Username, opts.Password ?? string.Empty, cfg);
        // cheap creds+bucket check up front
        try
        {
            // If the one-key probe fails, only the new client is disposed and the exception
            // rethrown, so any previously held client stays usable.
            await client.ListObjectsV2Async(
                new ListObjectsV2Request { BucketName = _bucket, MaxKeys = 1 }, ct);
        }
        catch { client.Dispose(); throw; }
        // The old client is released only after its replacement has passed the probe.
        _client?.Dispose();
        _client = client;
    }

    public string HomeDirectory() => "/";

    private static string ToPrefix(string path)
    {
        // Example: "/photos/2024/" gives "photos/2024/", while "/" or "" give "", which lists from
        // the bucket root.
        var p = path.Trim('/');
        return p.Length == 0 ? "" : p + "/";
    }

    /// <summary>
    /// Strips only leading slashes: "/a/b.txt" becomes "a/b.txt", and a trailing slash is kept.
    /// </summary>
    private static string ToKey(string path) => path.TrimStart('/');

    public async Task<IReadOnlyList<SftpFileEntry>> ListDirectoryAsync(
        string path, CancellationToken ct = default)
    {
        EnsureConnected();
        var prefix = ToPrefix(path);
        // With the "/" delimiter S3 folds deeper keys into CommonPrefixes, so only one level is
        // returned.
        var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix, Delimiter = "/" };
        var entries = new List<SftpFileEntry>();
        ListObjectsV2Response resp;
        do
        {
            resp = await _client!.ListObjectsV2Async(req, ct);
            foreach (var cp in resp.CommonPrefixes ?? new())
            {
                var full = cp.TrimEnd('/');
                // Example: prefix "docs/" and common prefix "docs/img/" give full "docs/img", name
                // "img" and FullPath "/docs/img".
                var name = full.Length > prefix.Length ? full[prefix.Length..] : full;
                entries.Add(new SftpFileEntry { Name = name, FullPath = "/" + full,
                    IsDirectory = true, Permissions = "d" });
            }
            foreach (var obj in resp.S3Objects ?? new())
            {
                // A key equal to the prefix is the empty marker that CreateDirectoryAsync writes.
                if (obj.Key == prefix) continue;   // the folder marker itself
                var name = obj.Key.Length > prefix.Length ? obj.Key[prefix.Length..] : obj.Key;
                if (name.Length == 0) continue;
                entries.Add(new SftpFileEntry { Name = name, FullPath = "/" + obj.Key,
                    IsDirectory = false, Size = obj.Size ?? 0,
                    LastModified = obj.LastModified ?? default, Permissions = "-" });
            }
            // The loop keeps requesting pages until IsTruncated is false, and a null IsTruncated
            // counts as the last page.
            req.ContinuationToken = resp.NextContinuationToken;
        } while (resp.IsTruncated ?? false);
        // Directories come first, then names in case-insensitive order.
        entries.Sort((a, b) => a.IsDirectory != b.IsDirectory
            ? (a.IsDirectory ? -1 : 1)
            : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return entries;
    }

    public async Task DownloadFileAsync(string remotePath, string localPath,
        IProgress<ulong>? progress = null, CancellationToken ct = default)
    {
        EnsureConnected();
        using var resp = await _client!.GetObjectAsync(_bucket, ToKey(remotePath), ct);
        // File.Create overwrites an existing local file, and progress reports the running byte
        // total rather than the size of each chunk.
        await using var fs = File.Create(localPath);
        var buffer = new byte[81920];
        ulong total = 0;
        int n;
        while ((n = await resp.ResponseStream.ReadAsync(buffer, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, n), ct);
            total += (ulong)n;
            progress?.Report(total);
        }
    }

    public async Task DownloadDirectoryAsync(string remotePath, string localPath,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(localPath);
        foreach (var e in await ListDirectoryAsync(remotePath, ct))
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(localPath, e.Name);
            // Entries whose combined path resolves outside localPath, such as a name "../x", are
            // skipped without error.
            if (!IsInsideFolder(localPath, dest)) continue;
            if (e.IsDirectory) await DownloadDirectoryAsync(e.FullPath, dest, ct);
            else await DownloadFileAsync(e.FullPath, dest, null, ct);
        }
    }

    private static bool IsInsideFolder(string folder, string candidate)
    {
        var root = Path.GetFullPath(folder);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(candidate);
        // The separator added to root keeps "/data" from matching "/database", and the length
        // check rejects the folder itself.
        return full.StartsWith(root, StringComparison.Ordinal) && full.Length > root.Length;
    }

    public async Task UploadFileAsync(string localPath, string remotePath,
        IProgress<ulong>? progress = null, CancellationToken ct = default)
    {
        EnsureConnected();
        var req = new PutObjectRequest { BucketName = _bucket, Key = ToKey(remotePath), FilePath = localPath };
        if (progress is not null)
            req.StreamTransferProgress += (_, e) => progress.Report((ulong)e.TransferredBytes);
        await _client!.PutObjectAsync(req, ct);
    }

    public async Task UploadDirectoryAsync(string localPath, string remotePath,
        CancellationToken ct = default)
    {
        EnsureConnected();
        foreach (var item in Directory.EnumerateFileSystemEntries(localPath))
        {
            ct.ThrowIfCancellationRequested();
            // Remote keys always use "/" whatever the local separator, and an empty local
            // directory uploads nothing.
            var sub = remotePath.TrimEnd('/') + "/" + Path.GetFileName(item);
            if (Directory.Exists(item)) await UploadDirectoryAsync(item, sub, ct);
            else await UploadFileAsync(item, sub, null, ct);
        }
    }

    public async Task DeleteAsync(string remotePath, bool isDirectory, CancellationToken ct = default)
    {
        EnsureConnected();
        if (!isDirectory)
        {
            await _client!.DeleteObjectAsync(_bucket, ToKey(remotePath), ct);
            return;
        }
        // With no delimiter, every nested key under the prefix is deleted one request at a time,
        // including the marker; keys deleted before a failure stay deleted.
        var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = ToPrefix(remotePath) };
        ListObjectsV2Response resp;
        do
        {
            resp = await _client!.ListObjectsV2Async(req, ct);
            foreach (var obj in resp.S3Objects ?? new())
                await _client.DeleteObjectAsync(_bucket, obj.Key, ct);
            req.ContinuationToken = resp.NextContinuationToken;
        } while (resp.IsTruncated ?? false);
    }

    public async Task RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        EnsureConnected();
        var oldKey = ToKey(oldPath);
        var newKey = ToKey(newPath);
        var oldPrefix = oldKey.TrimEnd('/') + "/";
        // Any key under oldKey + "/" makes this a directory move, and an empty folder counts
        // because its marker is such a key; otherwise a single object is moved.
        var probe = await _client!.ListObjectsV2Async(
            new ListObjectsV2Request { BucketName = _bucket, Prefix = oldPrefix, MaxKeys = 1 }, ct);
        if ((probe.S3Objects?.Count ?? 0) > 0)
        {
            // a "directory": move every key under the prefix
            var newPrefix = newKey.TrimEnd('/') + "/";
            var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = oldPrefix };
            ListObjectsV2Response resp;
            do
            {
                resp = await _client.ListObjectsV2Async(req, ct);
                foreach (var obj in resp.S3Objects ?? new())
                {
                    // Example: oldPrefix "a/", key "a/b/c.txt" and newPrefix "z/" give
                    // "z/b/c.txt".
                    var dst = newPrefix + obj.Key.Substring(oldPrefix.Length);
                    // Copying before deleting means a failed copy leaves the source key intact.
                    await CopyAsync(obj.Key, dst, ct);
                    await _client.DeleteObjectAsync(_bucket, obj.Key, ct);
                }
                req.ContinuationToken = resp.NextContinuationToken;
            } while (resp.IsTruncated ?? false);
        }
        else
        {
            await CopyAsync(oldKey, newKey, ct);
            await _client.DeleteObjectAsync(_bucket, oldKey, ct);
        }
    }

    private Task CopyAsync(string srcKey, string dstKey, CancellationToken ct)
        => _client!.CopyObjectAsync(new CopyObjectRequest
        {
            SourceBucket = _bucket, SourceKey = srcKey,
            DestinationBucket = _bucket, DestinationKey = dstKey
        }, ct);

    public async Task CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        EnsureConnected();
        // Example: "/new/dir" becomes the empty object "new/dir/", which a listing of its parent
        // shows as a directory through CommonPrefixes.
        var key = ToKey(path).TrimEnd('/') + "/";
        await _client!.PutObjectAsync(
            new PutObjectRequest { BucketName = _bucket, Key = key, ContentBody = string.Empty }, ct);
    }

    public Task ChangePermissionsAsync(string path, short mode, CancellationToken ct = default)
        => Task.CompletedTask; // chmod is meaningless on object keys; never throw

    private void EnsureConnected()
    {
        if (_client is null) throw new InvalidOperationException("S3 session is not connected.");
    }

    public void Dispose()
    {
        // After this, every call guarded by EnsureConnected throws until ConnectAsync runs again.
        _client?.Dispose();
        _client = null;
    }
}
