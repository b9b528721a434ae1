namespace Welnovo.Commander.Services;

public enum ArchiveFormat { Zip, TarGz, TarBz2 }

/// <summary>What PackDialog returns: the archive's file name, suffix included, and its format.</summary>
public sealed record PackResult(string FileName, ArchiveFormat Format);
