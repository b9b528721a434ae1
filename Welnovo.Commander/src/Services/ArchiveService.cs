using System.Formats.Tar;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.BZip2;

namespace Welnovo.Commander.Services;

/// <summary>Packs files and folders into ZIP, TAR.GZ or TAR.BZ2 archives and extracts them again.</summary>
public static class ArchiveService
{
    /// <summary>The format an archive's name stands for, or null for any other file.</summary>
    public static ArchiveFormat? FormatOf(string fileName)
    {
        var name = fileName.ToLowerInvariant();
        if (name.EndsWith(".zip")) return ArchiveFormat.Zip;
        if (name.EndsWith(".tar.gz") || name.EndsWith(".tgz")) return ArchiveFormat.TarGz;
        if (name.EndsWith(".tar.bz2") || name.EndsWith(".tbz2")) return ArchiveFormat.TarBz2;
        return null;
    }

    /// <summary>
    /// Packs the named entries of <paramref name="baseDir"/>, folders with everything beneath them,
    /// under their paths relative to it. A pack that fails or is cancelled leaves no archive behind.
    /// </summary>
    public static void Pack(string baseDir, IReadOnlyList<string> names, string archivePath, ArchiveFormat format,
        IProgress<double> progress, CancellationToken ct)
    {
        var paths = names.Select(n => Path.Combine(baseDir, n))
            .SelectMany(p => Directory.Exists(p)
                ? Directory.EnumerateFileSystemEntries(p, "*", SearchOption.AllDirectories).Prepend(p)
                : [p])
            .ToList();
        try
        {
            using var file = File.Create(archivePath);
            using var zip = format == ArchiveFormat.Zip ? new ZipArchive(file, ZipArchiveMode.Create) : null;
            using var tar = format == ArchiveFormat.Zip ? null : new TarWriter(format == ArchiveFormat.TarGz
                ? new GZipStream(file, CompressionLevel.Optimal)
                : new BZip2OutputStream(file));
            for (var i = 0; i < paths.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var entryName = Path.GetRelativePath(baseDir, paths[i]).Replace('\\', '/');
                if (tar is not null) tar.WriteEntry(paths[i], entryName);
                else if (Directory.Exists(paths[i])) zip!.CreateEntry(entryName + "/");
                else zip!.CreateEntryFromFile(paths[i], entryName);
                progress.Report((i + 1.0) / paths.Count);
            }
        }
        catch
        {
            File.Delete(archivePath);
            throw;
        }
    }

    public static void Extract(string archivePath, ArchiveFormat format, string destDir)
    {
        if (format == ArchiveFormat.Zip)
        {
            ZipFile.ExtractToDirectory(archivePath, destDir, overwriteFiles: true);
            return;
        }
        using var file = File.OpenRead(archivePath);
        using Stream unpacked = format == ArchiveFormat.TarGz
            ? new GZipStream(file, CompressionMode.Decompress)
            : new BZip2InputStream(file);
        TarFile.ExtractToDirectory(unpacked, destDir, overwriteFiles: true);
    }
}
