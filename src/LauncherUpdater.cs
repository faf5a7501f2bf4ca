using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class LauncherUpdater
{
    private const string RecoveryFlag = "--launcher-update-recovery";

    /// <summary>
    /// Reads the signed launcher feed and, when it names a newer version, downloads that launcher
    /// beside the running one and checks its size and hash. Returns the staged file, or null when
    /// there is nothing newer.
    /// </summary>
    internal static string Prepare(string executable, CancellationToken token)
    {
        byte[] envelope = ReleaseFeed.Read(new Uri(ReleaseFeed.Production, "launcher/current.json"), 64 * 1024, token);
        LauncherRelease release = ReleaseFeed.Json().Deserialize<LauncherRelease>(Encoding.UTF8.GetString(ReleaseFeed.VerifiedPayload(envelope)));
        Version offered;
        if (release == null || release.schema != 1 || release.version == null || !ReleaseFeed.VersionPattern.IsMatch(release.version)
            || !Version.TryParse(release.version, out offered) || release.sha256 == null || !ReleaseFeed.HashPattern.IsMatch(release.sha256)
            || release.size <= 0 || release.size > 64 * 1024 * 1024)
            throw new InvalidDataException("Unsupported launcher release.");
        Version running = Assembly.GetExecutingAssembly().GetName().Version;
        if (offered <= new Version(running.Major, running.Minor, running.Build)) return null;
        byte[] file = ReleaseFeed.Read(new Uri(ReleaseFeed.Production, "objects/" + release.sha256.Substring(0, 2) + "/" + release.sha256), (int)release.size, token);
        using (SHA256 hash = SHA256.Create())
            if (file.Length != release.size || !string.Equals(BitConverter.ToString(hash.ComputeHash(file)).Replace("-", ""), release.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The launcher update did not pass verification.");
        string staged = Path.Combine(Path.GetDirectoryName(executable), Path.GetFileNameWithoutExtension(executable) + "-" + release.version + ".update.exe");
        File.WriteAllBytes(staged, file);
        return staged;
    }

    /// <summary>
    /// Starts the staged launcher, which waits for this process to exit before replacing the
    /// running launcher's file.
    /// </summary>
    internal static void Start(string staged, string executable)
    {
        using (Process current = Process.GetCurrentProcess())
            Run(staged, "--apply-launcher-update \"" + executable + "\" " + current.Id);
    }

    /// <summary>
    /// Runs in the staged launcher with the target path and the old process id. Returns the exit
    /// code: 0 when the target was replaced and started, 1 when the old launcher was restored and
    /// started in recovery mode.
    /// </summary>
    internal static int Apply(string staged, string[] args)
    {
        if (args.Length != 3) return 2;
        string target = Path.GetFullPath(args[1]);
        string backup = target + ".previous";
        bool replacing = false;
        try
        {
            int previous;
            if (int.TryParse(args[2], out previous))
            {
                try { using (Process old = Process.GetProcessById(previous)) old.WaitForExit(30000); }
                catch (ArgumentException) { }
            }
            File.Copy(target, backup, true);
            replacing = true;
            File.Copy(staged, target, true);
            Run(target, "");
            return 0;
        }
        catch (Exception)
        {
            // The backup is copied back only once the target may have been touched. A target
            // that could not be written at all is still the old launcher, so it starts either way.
            try { if (replacing) File.Copy(backup, target, true); }
            catch (Exception) { }
            try { Run(target, RecoveryFlag); }
            catch (Exception) { }
            return 1;
        }
    }

    /// <summary>
    /// Removes a staged launcher that was never started. Null is ignored.
    /// </summary>
    internal static void Clean(string staged)
    {
        if (staged == null) return;
        try { File.Delete(staged); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Run(string file, string arguments)
    {
        using (Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) })) { }
    }

    private sealed class LauncherRelease
    {
        public int schema { get; set; }
        public string version { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }
}
