using System.Text.Json;

namespace Welnovo.Commander.Services;

/// <summary>
/// The security-scoped bookmarks of the folders granted in the sandboxed macOS build, kept beside
/// the state file so that the grants survive a restart.
/// </summary>
public static class MacBookmarkStore
{
    private static string FilePath => Path.Combine(CommanderState.Folder, "commander-bookmarks.json");

    public static List<string> Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch
        {
            return [];
        }
    }

    public static void Save(List<string> bookmarks)
    {
        Directory.CreateDirectory(CommanderState.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(bookmarks));
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
