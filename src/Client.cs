/*
 * Keeps a local game client folder in step with a signed release manifest fetched over HTTP.
 * ReleaseFeed downloads the manifest envelope, checks its RSA signature against a key embedded in
 * the assembly, and rejects unsafe or inconsistent entries. ClientInstaller compares each listed
 * file with the disk by size and SHA-256, downloads the changed contents into a hash-named cache
 * with resumable ranged requests, unpacks and re-verifies them, and then swaps them into place. A
 * pending marker file and a saved copy of the signed manifest let a later run detect an
 * interrupted update. An exclusive lock file keeps two synchronizations in different processes
 * from running at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Fetches, verifies and validates the release manifest; every path the installer later touches has
/// passed the checks in Parse.
/// </summary>
internal static class ReleaseFeed {
    internal static readonly Uri Production = new Uri("https://downloads.client-updates.example/");
    /// <summary>
    /// Only 64 lowercase hex characters; \A and \z, unlike ^ and $, do not accept a trailing
    /// newline.
    /// </summary>
    private static readonly Regex HashPattern = new Regex("\\A[a-f0-9]{64}\\z");
    private static readonly Regex VersionPattern = new Regex("\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z");
    /// <summary>
    /// Reserved Windows device names, including the superscript-digit COM and LPT forms, which
    /// cannot be used as file names.
    /// </summary>
    private static readonly Regex DeviceName = new Regex("\\A(?:CON|PRN|AUX|NUL|CONIN\\$|CONOUT\\$|COM[0-9¹²³]|LPT[0-9¹²³])\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal const int ManifestLimit = 8 * 1024 * 1024;
    internal static JavaScriptSerializer Json() {
        // Caps the JSON text at the same 8 MiB as the download and nesting at 12 levels.
        return new JavaScriptSerializer { MaxJsonLength = ManifestLimit, RecursionLimit = 12 };
    }
    internal static ClientRelease Download(Uri source, CancellationToken token) {
        // Uri resolution appends releases/current.json to the source only if the source ends with
        // a slash; otherwise its last segment is replaced.
        return Parse(Read(new Uri(source, "releases/current.json"), ManifestLimit, token));
    }
    internal static byte[] Read(Uri endpoint, int limit, CancellationToken token) {
        var request = Request(endpoint);
        // Cancelling aborts the request, so a blocked GetResponse or Read fails instead of waiting
        // out the timeouts.
        using (token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var buffer = new MemoryStream()) {
            var data = new byte[32768]; int read;
            while ((read = stream.Read(data, 0, data.Length)) > 0) {
                token.ThrowIfCancellationRequested();
                // The limit is checked before the write, so the buffer never holds more than limit
                // bytes.
                if (buffer.Length + read > limit) throw new InvalidDataException("The server sent more data than expected.");
                buffer.Write(data, 0, read);
            }
            return buffer.ToArray();
        }
    }
    internal static HttpWebRequest Request(Uri endpoint) {
        var request = (HttpWebRequest)WebRequest.Create(endpoint);
        // Redirects are not followed; the timeouts are 18 s to get a response and 25 s for each
        // read or write.
        request.AllowAutoRedirect = false; request.Timeout = 18000; request.ReadWriteTimeout = 25000; request.UserAgent = "ZenveBexLauncher/1.0";
        return request;
    }
    internal static ClientRelease Parse(byte[] envelopeBytes) {
        var serializer = Json();
        var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(envelopeBytes));
        if (envelope == null || string.IsNullOrEmpty(envelope.payload) || string.IsNullOrEmpty(envelope.signature)) throw new InvalidDataException("The client release is incomplete.");
        var payload = Convert.FromBase64String(envelope.payload);
        var signature = Convert.FromBase64String(envelope.signature);
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            using (var key = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-key.xml"))
            using (var reader = new StreamReader(key)) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd()); }
            // The signature covers the exact base64-decoded payload bytes, so the manifest is only
            // deserialized after it verifies.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("The release signature does not match ZenveBex.");
        }
        var manifest = serializer.Deserialize<ClientRelease>(Encoding.UTF8.GetString(payload));
        Version version;
        if (manifest == null || manifest.schema != 1 || manifest.version == null || !VersionPattern.IsMatch(manifest.version) || !Version.TryParse(manifest.version, out version) || manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > 20000) throw new InvalidDataException("Unsupported client release.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.files) {
            // An entry passes the encoding test either as raw with wireSize equal to size, or as
            // gzip with a nonzero wireSize no larger than size. Paths must be unique ignoring
            // case, sizes are at most 2,147,483,648 bytes, and only system/user.ini may be marked
            // preserve.
            if (file == null || !SafeRelativePath(file.path) || !paths.Add(file.path) || file.sha256 == null || !HashPattern.IsMatch(file.sha256) || file.size < 0 || file.size > 2147483648L || file.wireSize < 0 || file.wireSize > file.size || ((file.encoding != "raw" || file.wireSize != file.size) && (file.encoding != "gzip" || file.wireSize <= 0)) || (file.preserve && !file.path.Equals("system/user.ini", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The signed client manifest contains an invalid entry.");
        }
        // Rejects a path that is also a parent folder of another: for "a/b/c" it checks "a/b",
        // then "a". A leading slash is impossible here because SafeRelativePath rejects empty
        // parts.
        foreach (var path in paths) { int slash = path.LastIndexOf('/'); while (slash >= 0) { if (paths.Contains(path.Substring(0, slash))) throw new InvalidDataException("Conflicting paths in the client release."); slash = path.LastIndexOf('/', slash - 1); } }
        if (!paths.Contains("system/l2.exe") || !paths.Contains("system/l2.ini")) throw new InvalidDataException("The signed client manifest is missing the game launcher.");
        // The whole envelope is kept so the installer can save it and verify it again on the next
        // run.
        manifest.SignedManifest = envelopeBytes;
        return manifest;
    }
    private static bool SafeRelativePath(string path) {
        // Names starting with ".zenvebex" are reserved for the installer's state, marker and
        // cache, so the manifest cannot overwrite them.
        if (string.IsNullOrEmpty(path) || path.Length > 200 || path.Contains("\\") || path.Contains(":") || path.StartsWith(".zenvebex", StringComparison.OrdinalIgnoreCase)) return false;
        var parts = path.Split('/');
        // The device-name test uses the text before the first dot with trailing spaces removed, so
        // "con.txt" and "nul .log" are both rejected.
        return parts.All(part => part.Length > 0 && part != "." && part != ".." && part == part.Trim() && !part.EndsWith(".") && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !DeviceName.IsMatch(part.Split('.')[0].TrimEnd()));
    }
    private sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
}

/// <summary>
/// Runs one synchronization against a folder: check, download, install, delete stale files, then
/// record the installed release.
/// </summary>
internal sealed class ClientInstaller {
    private const string StateName = ".zenvebex-install.json";
    private const string PendingName = ".zenvebex-updating";
    private const string CacheName = ".zenvebex-cache";
    private readonly Uri source;
    private readonly string root, cache;
    /// <summary>
    /// root is absolute, and PathFor compares every later path against it as a prefix.
    /// </summary>
    internal ClientInstaller(string destination, Uri source) { root = Path.GetFullPath(destination); cache = PathFor(CacheName); this.source = source; }
    internal string GamePath { get { return PathFor("system/L2.exe"); } }
    internal Result Synchronize(IProgress<Tuple<string,int>> status, CancellationToken token, bool allowOffline, bool skipUnchanged) {
        InspectPath(root); Directory.CreateDirectory(root); Directory.CreateDirectory(cache);
        // FileShare.None makes a second synchronizer fail to open the lock; the lock is held until
        // SynchronizeLocked returns.
        using (new FileStream(PathFor(".zenvebex-cache/update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            return SynchronizeLocked(status, token, allowOffline, skipUnchanged);
    }
    private Result SynchronizeLocked(IProgress<Tuple<string,int>> status, CancellationToken token, bool allowOffline, bool skipUnchanged) {
        status.Report(Tuple.Create("Checking for the latest client release…", 0));
        string statePath = PathFor(StateName), pendingPath = PathFor(PendingName);
        // The saved state is the signed envelope, so it is verified again here; a damaged state
        // file makes Parse throw and the run fails.
        ClientRelease previous = File.Exists(statePath) ? ReleaseFeed.Parse(File.ReadAllBytes(statePath)) : null;
        ClientRelease release;
        try { release = ReleaseFeed.Download(source, token); }
        catch (WebException) { token.ThrowIfCancellationRequested(); if (!allowOffline || previous == null || File.Exists(pendingPath) || !LaunchFilesMatch(previous, token)) throw; return new Result { Release = previous, Offline = true }; }
        // Refuses a downgrade even though the older manifest would carry a valid signature.
        if (previous != null && Version.Parse(release.version) < Version.Parse(previous.version)) throw new InvalidDataException("The server reported an older client version.");
        // Fast path: the saved and downloaded envelopes are byte-identical and no update is
        // pending, so only the two launch files are hashed, not the whole client.
        if (skipUnchanged && previous != null && !File.Exists(pendingPath) &&
            release.SignedManifest.SequenceEqual(previous.SignedManifest) && LaunchFilesMatch(release, token)) {
            status.Report(Tuple.Create("Client is up to date.", 100)); return new Result { Release = release };
        }
        var changes = new List<ReleaseEntry>();
        for (int i = 0; i < release.files.Count; i++) {
            token.ThrowIfCancellationRequested(); var entry = release.files[i]; string file = PathFor(entry.path);
            // A preserved file that already exists is kept whatever its content.
            if (!(entry.preserve && File.Exists(file)) && !Matches(file, entry, token)) changes.Add(entry);
            // Checking fills 0–15 %: with 100 files, i=24 reports 15*25/100 = 3.
            if (i % 25 == 0) status.Report(Tuple.Create("Checking client files · " + (i + 1) + "/" + release.files.Count, 15 * (i + 1) / release.files.Count));
        }
        var paths = new HashSet<string>(release.files.Select(item => item.path), StringComparer.OrdinalIgnoreCase);
        // Files dropped from the new release; preserved ones are never removed.
        var old = previous == null ? new ReleaseEntry[0] : previous.files.Where(item => !item.preserve && !paths.Contains(item.path)).ToArray();
        if (changes.Count != 0) FetchChanges(changes, status, token);
        token.ThrowIfCancellationRequested();
        if (changes.Count != 0 || old.Length != 0) {
            // Written before any file changes; while it exists, the offline fallback and the fast
            // path are disabled. An existing marker is kept, so it names the first interrupted
            // version.
            if (!File.Exists(pendingPath)) File.WriteAllText(pendingPath, release.version);
            // Installing fills 80–99 %, one file at a time.
            for (int i = 0; i < changes.Count; i++) { token.ThrowIfCancellationRequested(); var entry = changes[i]; status.Report(Tuple.Create("Installing client files · " + (i + 1) + "/" + changes.Count, 80 + 19 * i / changes.Count)); Apply(entry, token); }
            // A stale file is deleted only if it still matches its old hash, so a file edited
            // locally is left alone.
            foreach (var entry in old) { string file = PathFor(entry.path); if (Matches(file, entry, token)) File.Delete(file); }
        }
        // Written only after every change is applied, so the saved manifest never describes files
        // that are not yet in place.
        AtomicWrite(statePath, release.SignedManifest);
        if (File.Exists(pendingPath)) File.Delete(pendingPath);
        // Apply leaves the downloaded .part files behind; they are removed here once the state is
        // saved. Files that cannot be deleted are skipped.
        foreach (var orphan in Directory.GetFiles(cache, "*.part", SearchOption.TopDirectoryOnly)) {
            if (!Regex.IsMatch(Path.GetFileName(orphan), "\\A[a-f0-9]{64}\\.part\\z")) continue;
            try { File.Delete(orphan); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        status.Report(Tuple.Create("Client is up to date.", 100)); return new Result { Release = release };
    }
    internal sealed class Result { public ClientRelease Release; public bool Offline; }
    private bool LaunchFilesMatch(ClientRelease release, CancellationToken token) {
        // Parse guarantees each launch file appears exactly once ignoring case, so Single cannot
        // throw here.
        foreach (var name in new[] { "system/l2.exe", "system/l2.ini" }) { var file = release.files.Single(item => item.path.Equals(name, StringComparison.OrdinalIgnoreCase)); if (!Matches(PathFor(file.path), file, token)) return false; }
        return true;
    }
    private void FetchChanges(List<ReleaseEntry> changes, IProgress<Tuple<string,int>> status, CancellationToken token) {
        // Entries with identical content share a single cache file, so each hash is downloaded
        // once.
        var unique = changes.GroupBy(entry => entry.sha256).Select(group => group.First()).ToArray();
        long total = unique.Sum(entry => entry.wireSize), downloaded = unique.Sum(entry => PartialLength(entry)), localBytes = 0;
        foreach (var entry in changes) { var file = new FileInfo(PathFor(entry.path)); localBytes += file.Exists ? Math.Max(0L, entry.size - file.Length) : entry.size; }
        var drive = new DriveInfo(Path.GetPathRoot(root));
        // Needs the remaining download, each file's growth over its current size, room for the
        // largest unpacked scratch file, and a 32 MiB margin. Example: 500 MB left to fetch, 100
        // MB of growth and a 300 MB largest file need 932 MB.
        long needed = total - downloaded + localBytes + changes.Max(entry => entry.size) + 32L * 1048576L;
        if (drive.AvailableFreeSpace < needed) throw new IOException(string.Format("There is not enough free space. Free {0:0.0} GB and try again.", (needed - drive.AvailableFreeSpace) / 1073741824.0));
        object reportLock = new object(); DateTime last = DateTime.MinValue;
        Action<long> advance = amount => {
            // Several downloads add to the shared count at once; reports are limited to one per
            // 120 ms unless the total is reached. Download progress spans 15–80 %.
            long done = Interlocked.Add(ref downloaded, amount); lock (reportLock) { if ((DateTime.UtcNow - last).TotalMilliseconds < 120 && done < total) return; last = DateTime.UtcNow;
                status.Report(Tuple.Create(string.Format("Downloading · {0:0.00} / {1:0.00} GB", done / 1073741824.0, total / 1073741824.0), total == 0 ? 80 : 15 + (int)(65 * done / total))); }
        };
        advance(0);
        // Largest downloads start first, at most six at a time; a failure surfaces as its first
        // inner exception rather than an AggregateException.
        try { Parallel.ForEach(unique.OrderByDescending(entry => entry.wireSize), new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 6 }, entry => Fetch(entry, advance, token)); }
        catch (AggregateException exception) { throw exception.Flatten().InnerExceptions[0]; }
    }
    private string Partial(ReleaseEntry entry) { return PathFor(".zenvebex-cache/" + entry.sha256 + ".part"); }
    /// <summary>
    /// A cache file longer than wireSize counts as nothing, since it cannot be a prefix of the
    /// download.
    /// </summary>
    private long PartialLength(ReleaseEntry entry) { var file = new FileInfo(Partial(entry)); return file.Exists && file.Length <= entry.wireSize ? file.Length : 0; }
    private void Fetch(ReleaseEntry entry, Action<long> advance, CancellationToken token) {
        string partial = Partial(entry);
        for (int attempt = 0; attempt < 3; attempt++) {
            token.ThrowIfCancellationRequested(); FileInfo existing = new FileInfo(partial); if (existing.Exists && existing.Length > entry.wireSize) File.Delete(partial);
            // A complete cache file needs no request; a zero-length raw file still gets an empty
            // cache file so Apply can open it.
            long offset = PartialLength(entry); if (offset == entry.wireSize) { if (!File.Exists(partial)) File.Create(partial).Dispose(); return; }
            try {
                // Objects are stored under a folder named by the first two hex digits of the hash,
                // with .gz added for gzip entries.
                string relative = "objects/" + entry.sha256.Substring(0, 2) + "/" + entry.sha256 + (entry.encoding == "gzip" ? ".gz" : "");
                var request = ReleaseFeed.Request(new Uri(source, relative));
                if (offset > 0) request.AddRange(offset);
                using (token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var network = response.GetResponseStream()) {
                    // A 200 reply to a ranged request sends the whole body, so progress is rolled
                    // back and the file is rewritten from the start.
                    if (response.StatusCode == HttpStatusCode.OK && offset > 0) { advance(-offset); offset = 0; }
                    else if (offset > 0) { string expected = string.Format("bytes {0}-{1}/{2}", offset, entry.wireSize - 1, entry.wireSize); if (response.StatusCode != HttpStatusCode.PartialContent || !string.Equals(response.Headers["Content-Range"], expected, StringComparison.Ordinal)) throw new InvalidDataException("The download server returned an invalid byte range."); }
                    // ContentLength is -1 when the server does not send it; the per-chunk check
                    // below still bounds the download.
                    if (response.ContentLength >= 0 && response.ContentLength != entry.wireSize - offset) throw new InvalidDataException("The download server returned an invalid file length.");
                    using (var file = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
                        byte[] data = new byte[131072]; int read;
                        while ((read = network.Read(data, 0, data.Length)) > 0) { token.ThrowIfCancellationRequested(); if (file.Position + read > entry.wireSize) throw new InvalidDataException("A download exceeded its signed size."); file.Write(data, 0, read); advance(read); }
                        // A short body throws IOException, which is retried below with the bytes
                        // so far kept for resuming.
                        if (file.Position != entry.wireSize) throw new IOException("The connection ended before the file downloaded.");
                    }
                }
                return;
            } catch (WebException exception) { token.ThrowIfCancellationRequested(); var response = exception.Response; if (response != null) response.Dispose(); if (attempt == 2) throw; }
            catch (IOException) { token.ThrowIfCancellationRequested(); if (attempt == 2) throw; }
            // Waits 500 ms, then 1000 ms between attempts; WaitOne returns true on cancellation,
            // so the wait ends early.
            if (token.WaitHandle.WaitOne(500 * (attempt + 1))) token.ThrowIfCancellationRequested();
        }
    }
    private void Apply(ReleaseEntry entry, CancellationToken token) {
        // The scratch name is fixed, which relies on Apply running for one entry at a time.
        string destination = PathFor(entry.path), partial = Partial(entry), scratch = PathFor(".zenvebex-cache/unpacked.tmp"); Directory.CreateDirectory(Path.GetDirectoryName(destination));
        try {
            try {
                using (var input = File.OpenRead(partial))
                using (Stream source = entry.encoding == "gzip" ? new GZipStream(input, CompressionMode.Decompress) : (Stream)input)
                using (var output = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] data = new byte[131072]; int read;
                    // Capping at the signed size stops a corrupt or oversized gzip stream from
                    // filling the disk before the hash check.
                    while ((read = source.Read(data, 0, data.Length)) > 0) { token.ThrowIfCancellationRequested(); if (output.Length + read > entry.size) throw new InvalidDataException("A downloaded file exceeded its signed unpacked size."); output.Write(data, 0, read); }
                }
                if (!Matches(scratch, entry, token)) throw new InvalidDataException("The downloaded file did not pass verification.");
            } catch (InvalidDataException exception) { File.Delete(partial); throw new InvalidDataException("Verification failed for " + entry.path + ". Select Check & Repair to retry.", exception); }
            // A preserved file created while downloading is not overwritten.
            if (entry.preserve && File.Exists(destination)) return;
            Place(scratch, destination);
        } finally { if (File.Exists(scratch)) File.Delete(scratch); }
    }
    private static bool Matches(string file, ReleaseEntry entry, CancellationToken token) {
        // A size mismatch returns false without hashing.
        FileInfo info = new FileInfo(file); if (!info.Exists || info.Length != entry.size) return false;
        using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(file)) { byte[] data = new byte[131072]; int read; while ((read = input.Read(data, 0, data.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(data, 0, read, data, 0); } sha.TransformFinalBlock(data, 0, 0); return string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), entry.sha256, StringComparison.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// The separator appended to root rejects sibling folders such as C:\Games\Client2 for a root
    /// of C:\Games\Client, and the root itself.
    /// </summary>
    private string PathFor(string relative) { string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A client file is outside the installation folder."); InspectPath(full); return full; }
    /// <summary>
    /// Walks from the path up to the drive root, failing on any symbolic link or junction; parts
    /// that do not exist yet are skipped.
    /// </summary>
    private static void InspectPath(string path) { for (string item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item)) { try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a client folder without symbolic links or junctions."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } } }
    /// <summary>
    /// The randomly named temp file sits beside the destination, so the swap stays on one volume;
    /// it is removed if placing fails.
    /// </summary>
    private static void AtomicWrite(string destination, byte[] content) { string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllBytes(temp, content); Place(temp, destination); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    /// <summary>
    /// File.Replace swaps in the new content over an existing file; Move is used when there is
    /// nothing to replace.
    /// </summary>
    private static void Place(string source, string destination) { if (File.Exists(destination)) File.Replace(source, destination, null); else File.Move(source, destination); }
}
