/*
 * Round-trips LauncherSettings through settings.json in the user's local application data. Any
 * existing file is saved first and written back afterwards; if there was none, the test's file is
 * deleted.
 */
using System;
using System.IO;
using Xunit;

public class SettingsTests
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveBex", "Launcher", "settings.json");

    [Fact]
    public void SavedSettingsLoadAgainAndAnUnknownRouteFallsBackToDefaults()
    {
        string kept = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        try
        {
            new LauncherSettings { folder = "/games/zenvebex", route = "Local", autoUpdates = false }.Save();
            LauncherSettings loaded = LauncherSettings.Load();
            Assert.Equal(new object[] { "/games/zenvebex", "Local", false }, new object[] { loaded.folder, loaded.route, loaded.autoUpdates });

            // An unknown route makes Load discard every saved field, not only the route, so folder
            // falls back to null and autoUpdates to true.
            File.WriteAllText(FilePath, "{\"folder\":\"/games/zenvebex\",\"route\":\"Relay\",\"autoUpdates\":false}");
            loaded = LauncherSettings.Load();
            Assert.Equal(new object[] { null, "Auto", true }, new object[] { loaded.folder, loaded.route, loaded.autoUpdates });
        }
        finally
        {
            if (kept != null) File.WriteAllText(FilePath, kept); else File.Delete(FilePath);
        }
    }
}
