/*
 * Keeps the launcher's chosen folder, route and auto-update flag in a JSON file under local
 * application data, using ReleaseFeed's serializer for both reading and writing.
 */
using System;
using System.IO;
using System.Linq;

internal sealed class LauncherSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenveBex", "Launcher", "settings.json");

    public string folder { get; set; }
    public string route { get; set; }
    public bool autoUpdates { get; set; }

    /// <summary>
    /// Any read or parse error, or a route other than exactly "Auto", "Public" or "Local", yields
    /// the defaults: route Auto with auto-updates on.
    /// </summary>
    internal static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var settings = ReleaseFeed.Json().Deserialize<LauncherSettings>(File.ReadAllText(FilePath));
                if (settings != null && new[] { "Auto", "Public", "Local" }.Contains(settings.route))
                    return settings;
            }
        }
        catch (Exception) { }
        return new LauncherSettings { route = "Auto", autoUpdates = true };
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Writing to a sibling .next file and then swapping it in means an interrupted save leaves
        // the previous file whole.
        string next = FilePath + ".next";
        File.WriteAllText(next, ReleaseFeed.Json().Serialize(this));
        if (File.Exists(FilePath)) File.Replace(next, FilePath, null);
        else File.Move(next, FilePath);
    }
}
