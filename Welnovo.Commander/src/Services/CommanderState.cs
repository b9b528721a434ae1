using System.Text.Json;
using Welnovo.UI.ViewModels;

namespace Welnovo.Commander.Services;

/// <summary>
/// Where each Commander window left off: both panes and which one was active. One JSON file
/// under the user's application-data folder; the last window closed wins.
/// </summary>
public sealed class CommanderState
{
    public bool LeftActive { get; set; } = true;
    public PaneState Left { get; set; } = new();
    public PaneState Right { get; set; } = new();

    // DoNotVerify: the folder may not exist yet on a fresh account; Save creates it.
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Welnovo");

    internal static string FilePath => Path.Combine(Folder, "commander-state.json");

    /// <summary>Null on first run, and when the file can't be read.</summary>
    public static CommanderState? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<CommanderState>(File.ReadAllText(FilePath)) : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

/// <summary>One pane's folder and its prefs.</summary>
public sealed class PaneState
{
    public string Path { get; set; } = string.Empty;
    public PaneViewMode ViewMode { get; set; }
    public PaneSortColumn SortColumn { get; set; }
    public bool SortDescending { get; set; }
    public string Filter { get; set; } = string.Empty;
    public bool ShowHidden { get; set; }
}
