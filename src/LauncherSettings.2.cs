using System;
using System.IO;
using System.Linq;

internal sealed class LauncherSettings
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveBex", "Launcher", "settings.json");
    public string folder { get; set; }
    public string route { get; set; }
    public bool autoUpdates { get; set; }

    internal static LauncherSettings Load()
    {
        try
        {
            if(File.Exists(FilePath))
            {
                LauncherSettings result = ReleaseFeed.Json().Deserialize<LauncherSettings>(File.ReadAllText(FilePath));
                // A file whose route is not one of the three known values is discarded in favour
                // of defaults.
                if(result != null && new[] { "Auto", "Public", "Local" }.Contains(result.route)) return result;
            }
        }
        catch(Exception) { }
        return new LauncherSettings { route = "Auto", autoUpdates = true };
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        string next = FilePath + ".next";
        // Written to a side file first so a failed write leaves the old settings intact.
        File.WriteAllText(next, ReleaseFeed.Json().Serialize(this));
        if(File.Exists(FilePath)) File.Replace(next, FilePath, null);
        else File.Move(next, FilePath);
    }
}
