using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// Collects every progress report; the lock keeps the list intact if Report is called from more
    /// than one thread.
    /// </summary>
    private sealed class Reports : IProgress<InstallProgress>
    {
        internal readonly List<InstallProgress> Seen = new List<InstallProgress>();
        public void Report(InstallProgress value) { lock (Seen) Seen.Add(value); }
    }

    private static ClientInstaller.Result Sync(string folder, Uri source, bool quick = false, Reports reports = null)
    {
        // The third argument is always true here, and quick selects the quick check; when no
        // Reports is given, a throwaway one is used.
        return new ClientInstaller(folder, source).Synchronize(reports ?? new Reports(), CancellationToken.None, true, quick);
    }

    private static void AssertSame(string expected, string actual, string path)
    {
        Assert.Equal(File.ReadAllBytes(Path.Combine(expected, path)), File.ReadAllBytes(Path.Combine(actual, path)));
    }

    [Fact]
    public void FreshInstallDownloadsEveryFileAndRecordsTheRelease()
    {
        string client = StandIns.SampleClient(), folder = StandIns.Temporary();
        Reports reports = new Reports();
        ClientInstaller.Result result = Sync(folder, StandIns.Publish(client, "1.0.0"), false, reports);
        Assert.Equal("1.0.0", result.Release.version);
        Assert.False(result.Offline);
        foreach (string path in new[] { "system/L2.exe", "system/l2.ini", "system/user.ini", "maps/regions.txt" }) AssertSame(client, folder, path);
        // The install record is written at the top of the folder, and a finished download leaves
        // no .part file in the cache.
        Assert.True(File.Exists(Path.Combine(folder, ".zenvebex-install.json")));
        Assert.Contains(reports.Seen, report => report.Phase == InstallPhase.Downloading);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, ".zenvebex-cache"), "*.part"));
    }

    private static byte[] Noise(int length)
    {
        byte[] noise = new byte[length];
        // The fixed seed gives the same bytes on every run.
        new Random(7).NextBytes(noise);
        return noise;
    }

    [Fact]
    public void DownloadResumesFromAPartialFile()
    {
        string client = StandIns.SampleClient(), folder = StandIns.Temporary();
        File.WriteAllBytes(Path.Combine(client, "maps", "noise.bin"), Noise(200000));
        Uri source = StandIns.Publish(client, "1.0.0");
        ReleaseEntry entry = ReleaseFeed.Download(source, CancellationToken.None).files.Single(file => file.path == "maps/noise.bin");
        // The entry must be stored raw, so the first 120000 bytes of the source file are also the
        // first bytes the download would fetch.
        Assert.Equal("raw", entry.encoding);
        Directory.CreateDirectory(Path.Combine(folder, ".zenvebex-cache"));
        // The partial file is named after the entry's sha256 with a .part suffix and holds 120000
        // of the 200000 bytes.
        File.WriteAllBytes(Path.Combine(folder, ".zenvebex-cache", entry.sha256 + ".part"), File.ReadAllBytes(Path.Combine(client, "maps", "noise.bin")).Take(120000).ToArray());
        Reports reports = new Reports();
        Sync(folder, source, false, reports);
        AssertSame(client, folder, "maps/noise.bin");
        // The first download report counts the bytes already on disk.
        Assert.Equal(120000, reports.Seen.First(report => report.Phase == InstallPhase.Downloading).Completed);
    }

    [Fact]
    public void RepairFetchesDamagedFilesKeepsUserIniAndDeletesDroppedFilesThatStillMatch()
    {
        string client = StandIns.SampleClient(), folder = StandIns.Temporary();
        File.WriteAllText(Path.Combine(client, "maps", "old.txt"), "old map");
        File.WriteAllText(Path.Combine(client, "maps", "edited.txt"), "edited map");
        Sync(folder, StandIns.Publish(client, "1.0.0"));
        // After the install, l2.ini is damaged, regions.txt is removed, user.ini is changed and
        // edited.txt is changed by the player, while old.txt stays as installed.
        File.WriteAllText(Path.Combine(folder, "system", "l2.ini"), "damaged");
        File.Delete(Path.Combine(folder, "maps", "regions.txt"));
        File.WriteAllText(Path.Combine(folder, "system", "user.ini"), "[Engine.Input]\n");
        File.WriteAllText(Path.Combine(folder, "maps", "edited.txt"), "changed by the player");
        File.Delete(Path.Combine(client, "maps", "old.txt"));
        File.Delete(Path.Combine(client, "maps", "edited.txt"));

        // Release 1.0.1 drops old.txt and edited.txt. Only the dropped file that still matches
        // what was installed is deleted, the damaged and missing files are restored, and the
        // changed user.ini is left alone.
        Sync(folder, StandIns.Publish(client, "1.0.1"));
        AssertSame(client, folder, "system/l2.ini");
        AssertSame(client, folder, "maps/regions.txt");
        Assert.Equal("[Engine.Input]\n", File.ReadAllText(Path.Combine(folder, "system", "user.ini")));
        Assert.False(File.Exists(Path.Combine(folder, "maps", "old.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "maps", "edited.txt")));
    }

    [Fact]
    public void ReleaseThatTurnsAFileIntoAFolderAndBackIsInstalled()
    {
        string client = StandIns.SampleClient(), folder = StandIns.Temporary();
        string regions = Path.Combine(client, "maps", "regions.txt");
        Sync(folder, StandIns.Publish(client, "1.0.0"));
        File.Delete(regions);
        // regions.txt becomes a folder in 1.0.1 and a file again in 1.0.2, so the installer has to
        // replace a file with a folder of the same name and then the reverse.
        Directory.CreateDirectory(regions);
        File.WriteAllText(Path.Combine(regions, "north.txt"), "north");
        Sync(folder, StandIns.Publish(client, "1.0.1"));
        AssertSame(client, folder, "maps/regions.txt/north.txt");

        Directory.Delete(regions, true);
        File.WriteAllText(regions, "one file again");
        Sync(folder, StandIns.Publish(client, "1.0.2"));
        AssertSame(client, folder, "maps/regions.txt");
    }

    [Fact]
    public void QuickCheckSkipsAnUnchangedReleaseButAFullCheckRepairs()
    {
        string client = StandIns.SampleClient(), folder = StandIns.Temporary();
        Uri source = StandIns.Publish(client, "1.0.0");
        Sync(folder, source);
        File.WriteAllText(Path.Combine(folder, "maps", "regions.txt"), "damaged");
        // A quick check against the same release leaves the damage in place; only the full check
        // below restores the file.
        Sync(folder, source, true);
        Assert.Equal("damaged", File.ReadAllText(Path.Combine(folder, "maps", "regions.txt")));
        Sync(folder, source, false);
        AssertSame(client, folder, "maps/regions.txt");
    }

    [Fact]
    public void OfflinePlayNeedsAVerifiedInstallWithoutAPendingUpdate()
    {
        string folder = StandIns.Temporary();
        Sync(folder, StandIns.Publish(StandIns.SampleClient(), "1.0.0"));
        Uri unreachable = new Uri("https://downloads.launcher.example:9/");
        // With the source unreachable, a quick check falls back to the recorded release and
        // reports Offline.
        ClientInstaller.Result result = Sync(folder, unreachable, true);
        Assert.True(result.Offline);
        Assert.Equal("1.0.0", result.Release.version);

        // A pending update marker stops the offline fallback, and so does a damaged file below; in
        // both cases the network error comes through instead.
        File.WriteAllText(Path.Combine(folder, ".zenvebex-updating"), "1.0.1");
        Assert.Throws<WebException>(() => Sync(folder, unreachable, true));
        File.Delete(Path.Combine(folder, ".zenvebex-updating"));
        File.WriteAllText(Path.Combine(folder, "system", "l2.ini"), "damaged");
        Assert.Throws<WebException>(() => Sync(folder, unreachable, true));
    }

    [Fact]
    public void OlderSignedReleaseIsRefused()
    {
        string client = StandIns.SampleClient(), folder = StandIns.Temporary();
        Sync(folder, StandIns.Publish(client, "1.2.0"));
        // Release 1.1.9 is published like any other but is below the installed 1.2.0, so it is
        // refused with this message.
        Exception error = Assert.Throws<InvalidDataException>(() => Sync(folder, StandIns.Publish(client, "1.1.9")));
        Assert.Equal("The server reported an older client version.", error.Message);
    }

    [Fact]
    public void TamperedManifestOrSignatureIsRefused()
    {
        Uri source = StandIns.Publish(StandIns.SampleClient(), "1.0.0");
        // The envelope is read as raw bytes capped at ManifestLimit and parsed once unchanged,
        // which shows it is valid before each field is altered.
        string envelope = Encoding.UTF8.GetString(ReleaseFeed.Read(new Uri(source, "releases/current.json"), ReleaseFeed.ManifestLimit, CancellationToken.None));
        Assert.Equal("1.0.0", ReleaseFeed.Parse(Encoding.UTF8.GetBytes(envelope)).version);
        foreach (string field in new[] { "payload", "signature" })
        {
            // Changing one character of either the payload or the signature makes Parse reject the
            // envelope with the same message.
            string changed = StandIns.Flip(envelope, field);
            Exception error = Assert.Throws<InvalidDataException>(() => ReleaseFeed.Parse(Encoding.UTF8.GetBytes(changed)));
            Assert.Equal("The release signature does not match ZenveBex.", error.Message);
        }
    }
}
