/*
 * One row of a remote directory listing; S3Session fills only name, path, kind, size, time and a
 * one-character permission string, leaving OwnerId and GroupId at -1 and Mode at 0.
 */
namespace Welnovo.Connectivity;

public sealed class SftpFileEntry
{
    public string Name { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public DateTimeOffset LastModified { get; init; }
    public string Permissions { get; init; } = string.Empty;
    public int OwnerId { get; init; } = -1;
    public int GroupId { get; init; } = -1;
    public short Mode { get; init; }
}
