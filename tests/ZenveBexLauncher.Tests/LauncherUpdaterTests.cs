using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class LauncherUpdaterTests
{
    private static readonly string Feed = Path.Combine(StandIns.Www, "launcher");

    private static string Script(string folder, string name, string said)
    {
        string file = Path.Combine(folder, name);
        // The script writes its greeting followed by all its arguments into folder/started, so a
        // test can see which file ran and with which arguments.
        File.WriteAllText(file, "#!/bin/sh\necho \"" + said + " $@\" > \"" + folder + "/started\"\n");
        StandIns.Run("chmod", "+x \"" + file + "\"");
        return file;
    }

    [Fact]
    public void PrepareStagesOnlyANewerVerifiedLauncher()
    {
        string kept = StandIns.Temporary();
        if (Directory.Exists(Feed)) Directory.Move(Feed, Path.Combine(kept, "launcher"));
        try
        {
            string folder = StandIns.Temporary(), executable = Path.Combine(folder, "ZenveBexLauncher.exe");
            string update = Path.Combine(folder, "new.exe");
            File.WriteAllBytes(update, Enumerable.Range(0, 5000).Select(index => (byte)index).ToArray());

            StandIns.StandIn("publish-launcher", update, StandIns.Www, "1.0.0");
            // Nothing is staged for the release published as 1.0.0, while the 1.0.1 release below
            // is staged.
            Assert.Null(LauncherUpdater.Prepare(executable, CancellationToken.None));

            StandIns.StandIn("publish-launcher", update, StandIns.Www, "1.0.1");
            string staged = LauncherUpdater.Prepare(executable, CancellationToken.None);
            // The staged file sits next to the launcher path and has exactly the published bytes.
            Assert.Equal(folder, Path.GetDirectoryName(staged));
            Assert.Equal(File.ReadAllBytes(update), File.ReadAllBytes(staged));
            LauncherUpdater.Clean(staged);
            Assert.False(File.Exists(staged));

            string current = Path.Combine(Feed, "current.json"), envelope = File.ReadAllText(current);
            // A flipped signature makes Prepare refuse the feed; the original envelope is then
            // restored for the checks on the stored object.
            File.WriteAllText(current, StandIns.Flip(envelope, "signature"));
            Assert.Throws<InvalidDataException>(() => LauncherUpdater.Prepare(executable, CancellationToken.None));
            File.WriteAllText(current, envelope);
            string objects = Path.Combine(StandIns.Www, "objects");
            // The published launcher is found among the stored objects by its 5000-byte size and
            // its content.
            string stored = Directory.GetFiles(objects, "*", SearchOption.AllDirectories).Single(file => new FileInfo(file).Length == 5000 && File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(update)));
            // Zeroed content of the right length fails verification with this message, and a copy
            // one byte short is refused as well.
            File.WriteAllBytes(stored, new byte[5000]);
            Exception error = Assert.Throws<InvalidDataException>(() => LauncherUpdater.Prepare(executable, CancellationToken.None));
            Assert.Equal("The launcher update did not pass verification.", error.Message);
            File.WriteAllBytes(stored, File.ReadAllBytes(update).Take(4999).ToArray());
            Assert.Throws<InvalidDataException>(() => LauncherUpdater.Prepare(executable, CancellationToken.None));
            File.Delete(stored);
        }
        finally
        {
            // Deletes what the test published and moves back any feed that existed before.
            if (Directory.Exists(Feed)) Directory.Delete(Feed, true);
            if (Directory.Exists(Path.Combine(kept, "launcher"))) Directory.Move(Path.Combine(kept, "launcher"), Feed);
        }
    }

    [Fact]
    public void ApplyReplacesTheLauncherAndStartsIt()
    {
        string folder = StandIns.Temporary();
        string target = Script(folder, "ZenveBexLauncher.exe", "old"), staged = Script(folder, "update.exe", "new");
        // Apply returns 0 once the target holds the staged script's bytes, and the started file
        // shows that the new script ran.
        Assert.Equal(0, LauncherUpdater.Apply(staged, new[] { "--apply-launcher-update", target, "999999" }));
        Assert.Equal(File.ReadAllText(staged), File.ReadAllText(target));
        StandIns.Until(() => File.Exists(Path.Combine(folder, "started")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "started")).Trim());
    }

    [Fact]
    public void FailedApplyRestoresTheOldLauncherInRecoveryMode()
    {
        string folder = StandIns.Temporary();
        string target = Script(folder, "ZenveBexLauncher.exe", "old"), old = File.ReadAllText(target);
        // A missing staged file makes Apply return 1 and leave the target unchanged. It then
        // starts the old launcher with --launcher-update-recovery, as the started file shows.
        Assert.Equal(1, LauncherUpdater.Apply(Path.Combine(folder, "missing.exe"), new[] { "--apply-launcher-update", target, "999999" }));
        Assert.Equal(old, File.ReadAllText(target));
        StandIns.Until(() => File.Exists(Path.Combine(folder, "started")));
        Assert.Equal("old --launcher-update-recovery", File.ReadAllText(Path.Combine(folder, "started")).Trim());
    }
}
