/*
 * Downloads a signed release manifest, verifies its RSA signature with a key embedded in the
 * assembly, checks every file entry, and then brings a local client folder into line with it.
 * ReleaseFeed fetches and validates the manifest. ClientInstaller.Synchronize holds an exclusive
 * lock file and compares each listed file by size and SHA-256. It downloads the differing content
 * objects in parallel into resumable .part files in the cache folder, unpacks and re-verifies
 * them, and removes files dropped since the last saved manifest. Last, it stores the signed
 * manifest bytes as the install state, and progress is reported through InstallProgress with an
 * InstallPhase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// One manifest file entry deserialized from JSON: size and sha256 describe the unpacked file,
/// wireSize the bytes served, and Parse enforces how they relate.
/// </summary>
public sealed class ReleaseEntry {
	public string path { get; set; }
	public long size { get; set; }
	/// <summary>
	/// For "raw" this must equal size; for "gzip" it must be above zero and no greater than size.
	/// </summary>
	public long wireSize { get; set; }
	public string sha256 { get; set; }
	public string encoding { get; set; }
	/// <summary>
	/// Parse allows this only on system/user.ini; a preserved file that already exists locally is
	/// neither overwritten nor deleted.
	/// </summary>
	public bool preserve { get; set; }
}

public sealed class ClientRelease {
	public int schema { get; set; }
	public string version { get; set; }
	public List<ReleaseEntry> files { get; set; }
	/// <summary>
	/// The whole signed envelope exactly as received, set by Parse; it becomes the saved state file
	/// and is compared byte for byte to detect an unchanged release.
	/// </summary>
	internal byte[] SignedManifest;
}

internal static class ReleaseFeed {
	/// <summary>
	/// Caps both the downloaded envelope and the serializer's MaxJsonLength at 8 MiB.
	/// </summary>
	internal const int ManifestLimit = 8 * 1024 * 1024;
	internal static readonly Uri Production = new Uri("https://downloads.launcher.example/");
	/// <summary>
	/// Lowercase hex only, so a manifest hash can serve directly as an object and partial file
	/// name.
	/// </summary>
	internal static readonly Regex HashPattern = new Regex(@"\A[a-f0-9]{64}\z");
	/// <summary>
	/// Exactly three numeric parts such as "1.4.10"; Version.TryParse then also rejects parts too
	/// large for an int.
	/// </summary>
	internal static readonly Regex VersionPattern = new Regex(@"\A[0-9]+\.[0-9]+\.[0-9]+\z");
	/// <summary>
	/// Windows reserved device names, including the superscript-digit COM and LPT forms, matched
	/// case-insensitively against the part of a segment before its first dot.
	/// </summary>
	static readonly Regex DeviceName = new Regex(@"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	internal static JavaScriptSerializer Json() {
		return new JavaScriptSerializer { MaxJsonLength = ManifestLimit, RecursionLimit = 12 };
	}

	/// <summary>
	/// The manifest location is resolved relative to source, so source needs a trailing slash for
	/// releases/current.json to land under its path.
	/// </summary>
	internal static ClientRelease Download(Uri source, System.Threading.CancellationToken token) {
		return Parse(Read(new Uri(source, "releases/current.json"), ManifestLimit, token));
	}

	/// <summary>
	/// Buffers the whole response in memory and fails before writing any chunk that would pass
	/// limit; with 10 bytes of room left, a further 11-byte chunk throws. Cancellation aborts the
	/// request through the registration and is also checked after each read.
	/// </summary>
	internal static byte[] Read(Uri endpoint, int limit, System.Threading.CancellationToken token) {
		var request = Request(endpoint);
		using (token.Register(request.Abort))
		using (var response = (HttpWebResponse)request.GetResponse())
		using (var input = response.GetResponseStream())
		using (var output = new MemoryStream()) {
			var buffer = new byte[32 * 1024];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
				token.ThrowIfCancellationRequested();
				if (output.Length + count > limit) {
					throw new InvalidDataException("The server sent more data than expected.");
				}
				output.Write(buffer, 0, count);
			}
			return output.ToArray();
		}
	}

	/// <summary>
	/// Redirects are not followed; the timeouts are in milliseconds, 18 s to get a response and 25
	/// s for each stream read or write.
	/// </summary>
	internal static HttpWebRequest Request(Uri endpoint) {
		var request = (HttpWebRequest)WebRequest.Create(endpoint);
		request.AllowAutoRedirect = false;
		request.Timeout = 18000;
		request.ReadWriteTimeout = 25000;
		request.UserAgent = "ZenveBexLauncher/1.0";
		return request;
	}

	/// <summary>
	/// The envelope holds base64 payload and signature; the signature is checked with RSA over
	/// SHA-256 of the decoded payload using the public key in the embedded release-key.xml
	/// resource. Only the verified payload is returned, so callers never deserialize unsigned text.
	/// Missing fields raise InvalidDataException, and malformed base64 a FormatException from
	/// Convert.
	/// </summary>
	internal static byte[] VerifiedPayload(byte[] envelopeBytes) {
		var serializer = Json();
		var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(envelopeBytes));
		if (envelope == null || string.IsNullOrEmpty(envelope.payload) || string.IsNullOrEmpty(envelope.signature)) {
			throw new InvalidDataException("The signed release is incomplete.");
		}
		var payload = Convert.FromBase64String(envelope.payload);
		var signature = Convert.FromBase64String(envelope.signature);
		using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
		using (var key = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("release-key.xml"))
		using (var reader = new StreamReader(key)) {
			// Keeps the imported key from being stored in the key container.
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(reader.ReadToEnd());
			if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
				throw new InvalidDataException("The release signature does not match ZenveBex.");
			}
		}
		return payload;
	}

	/// <summary>
	/// Used for both fresh downloads and the saved state file, so a changed state file fails
	/// exactly like a changed download.
	/// </summary>
	internal static ClientRelease Parse(byte[] envelopeBytes) {
		var serializer = Json();
		var release = serializer.Deserialize<ClientRelease>(Encoding.UTF8.GetString(VerifiedPayload(envelopeBytes)));
		Version parsedVersion;
		if (release == null || release.schema != 1 || release.version == null || !VersionPattern.IsMatch(release.version) || !Version.TryParse(release.version, out parsedVersion) || release.files == null || release.files.Count == 0 || release.files.Count > 20000) {
			throw new InvalidDataException("Unsupported client release.");
		}
		// Case-insensitive like Windows paths, so "System/A.dat" after "system/a.dat" fails
		// paths.Add and the manifest is rejected.
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in release.files) {
			// Examples: raw with size 100 and wireSize 100 passes; gzip with size 100 and wireSize
			// 40 passes; gzip with wireSize 0, or raw with wireSize 40, fails. Sizes above 2 GiB
			// fail too.
			if (file == null || !SafeRelativePath(file.path) || !paths.Add(file.path) || file.sha256 == null || !HashPattern.IsMatch(file.sha256) || file.size < 0 || file.size > 2147483648L || file.wireSize < 0 || file.wireSize > file.size || (!(file.encoding == "raw" && file.wireSize == file.size) && !(file.encoding == "gzip" && file.wireSize > 0)) || (file.preserve && !file.path.Equals("system/user.ini", StringComparison.OrdinalIgnoreCase))) {
				throw new InvalidDataException("The signed client manifest contains an invalid entry.");
			}
		}
		// Rejects a file whose ancestor folder is also listed as a file, such as "data" next to
		// "data/a.bin"; for "a/b/c" the loop tests "a/b" and then "a".
		foreach (var path in paths) {
			var slash = path.LastIndexOf('/');
			while (slash >= 0) {
				if (paths.Contains(path.Substring(0, slash))) {
					throw new InvalidDataException("Conflicting paths in the client release.");
				}
				slash = path.LastIndexOf('/', slash - 1);
			}
		}
		// Both launch entries must exist, because LaunchFilesMatch looks each up with Single.
		if (!paths.Contains("system/l2.exe") || !paths.Contains("system/l2.ini")) {
			throw new InvalidDataException("The signed client manifest is missing the game launcher.");
		}
		release.SignedManifest = envelopeBytes;
		return release;
	}

	static bool SafeRelativePath(string path) {
		// Backslashes and colons are rejected (drives, alternate streams). The .zenvebex prefix is
		// reserved, so the manifest cannot touch the state, marker or cache.
		if (string.IsNullOrEmpty(path) || path.Length > 200 || path.Contains("\\") || path.Contains(":") || path.StartsWith(".zenvebex", StringComparison.OrdinalIgnoreCase)) {
			return false;
		}
		var segments = path.Split('/');
		// Each segment must be non-empty, not "." or "..", free of surrounding spaces, trailing
		// dots and invalid file name characters, and must not start with a device name: "nul.txt"
		// and "COM1 .log" fail, "console.txt" passes.
		return segments.All(part => part.Length != 0 && part != "." && part != ".." && part == part.Trim() && !part.EndsWith(".") && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !DeviceName.IsMatch(part.Split('.')[0].TrimEnd()));
	}

	sealed class Envelope {
		public string payload { get; set; }
		public string signature { get; set; }
	}
}

/// <summary>
/// Clamps its inputs: a negative total becomes 0 and completed is held within 0..Total, so (phase,
/// 150, 100) reports 100 of 100 with Fraction 1.0; Fraction is 0 when Total is 0.
/// </summary>
internal sealed class InstallProgress {
	internal readonly InstallPhase Phase;
	internal readonly long Completed;
	internal readonly long Total;

	internal InstallProgress(InstallPhase phase, long completed = 0, long total = 0) {
		Phase = phase;
		Total = Math.Max(0, total);
		Completed = Math.Min(Total, Math.Max(0, completed));
	}

	internal double Fraction {
		get { return Total <= 0 ? 0 : (double)Completed / Total; }
	}
}

/// <summary>
/// Every file path goes through PathFor, which keeps it under root and rejects reparse points on
/// the way.
/// </summary>
internal sealed class ClientInstaller {
	const string StateName = ".zenvebex-install.json";
	const string PendingName = ".zenvebex-updating";
	const string CacheName = ".zenvebex-cache";
	readonly Uri source;
	readonly string root;
	readonly string cache;

	internal ClientInstaller(string destination, Uri source) {
		root = Path.GetFullPath(destination);
		cache = PathFor(CacheName);
		this.source = source;
	}

	internal string GamePath { get { return PathFor("system/L2.exe"); } }

	/// <summary>
	/// Checks root for reparse points before creating it, then holds update.lock with
	/// FileShare.None for the whole run, so a second Synchronize on the same folder fails to open
	/// the lock instead of interleaving. Disposing the stream releases the lock whether
	/// SynchronizeLocked returns or throws.
	/// </summary>
	internal Result Synchronize(IProgress<InstallProgress> status, System.Threading.CancellationToken token, bool allowOffline, bool skipUnchanged) {
		InspectPath(root);
		Directory.CreateDirectory(root);
		Directory.CreateDirectory(cache);
		using (new FileStream(PathFor(".zenvebex-cache/update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
		return SynchronizeLocked(status, token, allowOffline, skipUnchanged);
	}

	Result SynchronizeLocked(IProgress<InstallProgress> status, System.Threading.CancellationToken token, bool allowOffline, bool skipUnchanged) {
		status.Report(new InstallProgress(InstallPhase.Checking));
		var stateFile = PathFor(StateName);
		var pendingFile = PathFor(PendingName);
		// The saved state passes the same signature and entry checks; a damaged state file throws
		// here instead of being ignored.
		var existing = File.Exists(stateFile) ? ReleaseFeed.Parse(File.ReadAllBytes(stateFile)) : null;
		ClientRelease release;
		try {
			release = ReleaseFeed.Download(source, token);
		} catch (WebException) {
			token.ThrowIfCancellationRequested();
			if (!allowOffline || existing == null || File.Exists(pendingFile) || !LaunchFilesMatch(existing, token)) {
				throw;
			}
			return new Result { Release = existing, Offline = true };
		}
		if (existing != null) {
			// A lower version is refused; an equal version passes so a repair can reinstall the
			// same release.
			Version candidate = Version.Parse(release.version), installed = Version.Parse(existing.version);
			if (candidate < installed) {
				throw new InvalidDataException("The server reported an older client version.");
			}
		}
		// The shortcut hashes only the two launch files, so other damaged files are found only
		// with skipUnchanged false.
		if (skipUnchanged && existing != null && !File.Exists(pendingFile) && release.SignedManifest.SequenceEqual(existing.SignedManifest) && LaunchFilesMatch(release, token)) {
			status.Report(new InstallProgress(InstallPhase.Complete, 1, 1));
			return new Result { Release = release };
		}
		var changes = new List<ReleaseEntry>();
		for (var index = 0; index < release.files.Count; index++) {
			token.ThrowIfCancellationRequested();
			var item = release.files[index];
			var local = PathFor(item.path);
			// An existing preserved file is left alone even if its content differs; any other size
			// or hash mismatch queues the entry.
			if (!item.preserve || !File.Exists(local)) {
				if (!Matches(local, item, token)) {
					changes.Add(item);
				}
			}
			// Reports at indexes 0, 25, 50 and so on plus the last, so 60 files show 1, 26, 51 and
			// 60.
			if (index % 25 == 0 || index + 1 == release.files.Count) {
				status.Report(new InstallProgress(InstallPhase.Checking, index + 1, release.files.Count));
			}
		}
		var paths = new HashSet<string>(release.files.Select(item => item.path), StringComparer.OrdinalIgnoreCase);
		// Non-preserved files of the previous manifest that the new one no longer lists, compared
		// case-insensitively.
		var old = existing == null ? new ReleaseEntry[0] : existing.files.Where(item => !item.preserve && !paths.Contains(item.path)).ToArray();
		if (changes.Count != 0) {
			// All downloads finish before any installed file is touched, so a failed download
			// leaves the client folder as it was.
			FetchChanges(changes, status, token);
		}
		token.ThrowIfCancellationRequested();
		if (changes.Count != 0 || old.Length != 0) {
			// Written before the first deletion or replacement and left in place if an earlier
			// interrupted run already created it.
			if (!File.Exists(pendingFile)) {
				File.WriteAllText(pendingFile, release.version);
			}
			var installedFiles = 0;
			var fileOperations = changes.Count + old.Length;
			status.Report(new InstallProgress(InstallPhase.Installing, 0, fileOperations));
			var displayInterval = Stopwatch.StartNew();
			// Reports at most about every 80 ms, but the final count always.
			Action recordInstalled = delegate() {
				installedFiles++;
				if (installedFiles != fileOperations && displayInterval.ElapsedMilliseconds < 80) {
					return;
				}
				status.Report(new InstallProgress(InstallPhase.Installing, installedFiles, fileOperations));
				displayInterval.Restart();
			};
			foreach (var dropped in old) {
				token.ThrowIfCancellationRequested();
				var local = PathFor(dropped.path);
				// A dropped file is deleted only while it still matches its old entry, so locally
				// changed files are kept.
				if (Matches(local, dropped, token)) {
					File.Delete(local);
					// Folders emptied by the deletion are removed too, so a new release can place a
					// file where a folder of the old one stood.
					for (var folder = Path.GetDirectoryName(local); folder.Length > root.Length && !Directory.EnumerateFileSystemEntries(folder).Any(); folder = Path.GetDirectoryName(folder)) {
						Directory.Delete(folder);
					}
				}
				recordInstalled();
			}
			foreach (var item in changes) {
				token.ThrowIfCancellationRequested();
				Apply(item, token);
				recordInstalled();
			}
		}
		// The state is saved only after every change has been applied, and the marker is removed
		// only after that, so an interruption anywhere earlier leaves the marker behind.
		AtomicWrite(stateFile, release.SignedManifest);
		if (File.Exists(pendingFile)) {
			File.Delete(pendingFile);
		}
		// Removes finished and abandoned partial downloads; only hash-shaped .part names match, so
		// update.lock stays, and files that cannot be deleted are skipped.
		foreach (var temporary in Directory.GetFiles(cache, "*.part", SearchOption.TopDirectoryOnly)) {
			if (Regex.IsMatch(Path.GetFileName(temporary), @"\A[a-f0-9]{64}\.part\z")) {
				try { File.Delete(temporary); } catch (IOException) {} catch (UnauthorizedAccessException) {}
			}
		}
		status.Report(new InstallProgress(InstallPhase.Complete, 1, 1));
		return new Result { Release = release };
	}

	/// <summary>
	/// Single throws unless exactly one entry matches; Parse guarantees that by requiring both
	/// paths and rejecting case-insensitive duplicates.
	/// </summary>
	bool LaunchFilesMatch(ClientRelease release, System.Threading.CancellationToken token) {
		foreach (var name in new[] { "system/l2.exe", "system/l2.ini" }) {
			var item = release.files.Single(file => file.path.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (!Matches(PathFor(item.path), item, token)) {
				return false;
			}
		}
		return true;
	}

	void FetchChanges(List<ReleaseEntry> changes, IProgress<InstallProgress> status, System.Threading.CancellationToken token) {
		// Entries sharing a hash are downloaded once, since they share one partial file.
		var uniques = changes.GroupBy(entry => entry.sha256).Select(group => group.First()).ToArray();
		var total = uniques.Sum(entry => entry.wireSize);
		var downloaded = uniques.Sum(entry => PartialLength(entry));
		var growth = changes.Sum(entry => { var info = new FileInfo(PathFor(entry.path)); return info.Exists ? Math.Max(0L, entry.size - info.Length) : entry.size; });
		var drive = new DriveInfo(Path.GetPathRoot(root));
		// Needs the remaining download, the growth of changed files, room for the largest unpacked
		// temp file and a 32 MiB margin: 500 MB to fetch with 100 MB already partial, 300 MB
		// growth and a 200 MB largest file need 900 MB plus 32 MiB.
		var required = total - downloaded + growth + changes.Max(entry => entry.size) + 32L * 1024 * 1024;
		if (drive.AvailableFreeSpace < required) {
			throw new IOException(string.Format("There is not enough free space. Free {0:0.0} GB and try again.", (required - drive.AvailableFreeSpace) / 1073741824.0));
		}
		var reportLock = new object();
		var last = DateTime.MinValue;
		// Called from parallel workers, hence the lock; a negative amount rewinds a file the
		// server restarted. Positive amounts report at most every 100 ms until total is reached.
		Action<long> advance = delegate(long amount) {
			lock (reportLock) {
				downloaded += amount;
				if (amount > 0 && downloaded < total && (DateTime.UtcNow - last).TotalMilliseconds < 100) {
					return;
				}
				last = DateTime.UtcNow;
				status.Report(new InstallProgress(InstallPhase.Downloading, downloaded, total));
			}
		};
		advance(0);
		try {
			// Largest objects start first, with at most six at once; the first inner exception is
			// rethrown so callers see an IOException or InvalidDataException instead of an
			// AggregateException.
			Parallel.ForEach(uniques.OrderByDescending(entry => entry.wireSize), new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 6 }, entry => Fetch(entry, advance, token));
		} catch (AggregateException error) {
			throw error.Flatten().InnerExceptions[0];
		}
		advance(0);
	}

	/// <summary>
	/// Named by content hash, so a later run finds and resumes the same partial download.
	/// </summary>
	string Partial(ReleaseEntry entry) {
		return PathFor(".zenvebex-cache/" + entry.sha256 + ".part");
	}

	long PartialLength(ReleaseEntry entry) {
		var info = new FileInfo(Partial(entry));
		// A partial longer than wireSize counts as empty and is not resumed.
		return !info.Exists || info.Length > entry.wireSize ? 0 : info.Length;
	}

	/// <summary>
	/// Up to three attempts, each resuming from the current partial length with a Range request; a
	/// failure on the third attempt is rethrown.
	/// </summary>
	void Fetch(ReleaseEntry entry, Action<long> advance, System.Threading.CancellationToken token) {
		var partial = Partial(entry);
		for (var attempt = 0; attempt < 3; attempt++) {
			token.ThrowIfCancellationRequested();
			var info = new FileInfo(partial);
			if (info.Exists && info.Length > entry.wireSize) {
				File.Delete(partial);
			}
			var position = PartialLength(entry);
			if (position == entry.wireSize) {
				// A zero-length entry gets an empty partial file so Apply can open it.
				if (!File.Exists(partial)) using (File.Create(partial)) {}
				return;
			}
			try {
				// Objects live at objects/<first two hash characters>/<hash>, with a .gz suffix
				// for gzip entries.
				var path = "objects/" + entry.sha256.Substring(0, 2) + "/" + entry.sha256 + (entry.encoding == "gzip" ? ".gz" : "");
				var request = ReleaseFeed.Request(new Uri(source, path));
				if (position > 0) { request.AddRange(position); }
				using (token.Register(request.Abort))
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var input = response.GetResponseStream()) {
					// A 200 answer to a range request is a full body, so progress is rewound and
					// the file rewritten from the start; otherwise a 206 with the exact range is
					// required, e.g. position 1000 of 5000 expects "bytes 1000-4999/5000".
					if (response.StatusCode == HttpStatusCode.OK && position > 0) { advance(-position); position = 0; }
					else if (position > 0) {
						var expected = string.Format("bytes {0}-{1}/{2}", position, entry.wireSize - 1, entry.wireSize);
						if (response.StatusCode != HttpStatusCode.PartialContent || !string.Equals(response.Headers["Content-Range"], expected, StringComparison.Ordinal)) {
							throw new InvalidDataException("The download server returned an invalid byte range.");
						}
					}
					// An unknown length (-1) skips this check; the streaming cap and the final
					// length check still apply.
					if (response.ContentLength >= 0 && response.ContentLength != entry.wireSize - position) {
						throw new InvalidDataException("The download server returned an invalid file length.");
					}
					using (var output = new FileStream(partial, position == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
						var buffer = new byte[128 * 1024];
						int count;
						while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
							token.ThrowIfCancellationRequested();
							if (output.Position + count > entry.wireSize) { throw new InvalidDataException("A download exceeded its signed size."); }
							output.Write(buffer, 0, count);
							advance(count);
						}
						// A short stream raises IOException, which the handler below retries from
						// the new partial length.
						if (output.Position != entry.wireSize) { throw new IOException("The connection ended before the file downloaded."); }
					}
				}
				break;
			} catch (WebException error) {
				token.ThrowIfCancellationRequested();
				var response = error.Response; if (response != null) { response.Dispose(); }
				if (attempt == 2) { throw; }
			} catch (IOException) {
				token.ThrowIfCancellationRequested();
				if (attempt == 2) { throw; }
			}
			// Waits 500 ms after the first failure and 1000 ms after the second, ending early on
			// cancellation.
			if (token.WaitHandle.WaitOne(500 * (attempt + 1))) { token.ThrowIfCancellationRequested(); }
		}
	}

	/// <summary>
	/// Apply runs one entry at a time, so the single unpacked.tmp is never shared. Any
	/// InvalidDataException, including corrupt gzip data or a hash mismatch, deletes the partial
	/// file so the next run downloads it again.
	/// </summary>
	void Apply(ReleaseEntry entry, System.Threading.CancellationToken token) {
		var destination = PathFor(entry.path);
		var partial = Partial(entry);
		var unpacked = PathFor(".zenvebex-cache/unpacked.tmp");
		Directory.CreateDirectory(Path.GetDirectoryName(destination));
		try {
			try {
				using (var input = File.OpenRead(partial)) {
					using (var raw = entry.encoding == "gzip" ? (Stream)new GZipStream(input, CompressionMode.Decompress) : input)
					using (var output = new FileStream(unpacked, FileMode.Create, FileAccess.Write, FileShare.None)) {
						var buffer = new byte[128 * 1024];
						int count;
						while ((count = raw.Read(buffer, 0, buffer.Length)) > 0) {
							token.ThrowIfCancellationRequested();
							// Caps the decompressed output at the signed size, so a small gzip
							// object cannot expand without bound.
							if (output.Length + count > entry.size) { throw new InvalidDataException("A downloaded file exceeded its signed unpacked size."); }
							output.Write(buffer, 0, count);
						}
					}
				}
				if (!Matches(unpacked, entry, token)) {
					throw new InvalidDataException("The downloaded file did not pass verification.");
				}
			} catch (InvalidDataException error) {
				File.Delete(partial);
				throw new InvalidDataException("Verification failed for " + entry.path + ". Select Check & Repair to retry.", error);
			}
			// A preserved file that appeared after the check is not overwritten.
			if (entry.preserve && File.Exists(destination)) {
				return;
			}
			Place(unpacked, destination);
		} finally {
			if (File.Exists(unpacked)) {
				File.Delete(unpacked);
			}
		}
	}

	/// <summary>
	/// Compares the size first so mismatched files are never hashed, then compares the hex digest
	/// to the manifest hash case-insensitively.
	/// </summary>
	static bool Matches(string file, ReleaseEntry entry, System.Threading.CancellationToken token) {
		var info = new FileInfo(file);
		if (!info.Exists || info.Length != entry.size) {
			return false;
		}
		using (var hash = SHA256.Create())
		using (var input = File.OpenRead(file)) {
			var buffer = new byte[128 * 1024];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
				token.ThrowIfCancellationRequested();
				hash.TransformBlock(buffer, 0, count, buffer, 0);
			}
			hash.TransformFinalBlock(buffer, 0, 0);
			return string.Equals(BitConverter.ToString(hash.Hash).Replace("-", ""), entry.sha256, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Requires the resolved path to start with root plus a separator, so with root
	/// C:\Games\Client, C:\Games\Client\system\x passes but C:\Games\ClientOld\x and root itself
	/// fail.
	/// </summary>
	string PathFor(string relative) {
		var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
		if (!combined.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
			throw new InvalidDataException("A client file is outside the installation folder.");
		}
		InspectPath(combined);
		return combined;
	}

	/// <summary>
	/// Walks from the path up to the drive root; components that do not exist yet are skipped, so
	/// paths about to be created pass.
	/// </summary>
	static void InspectPath(string path) {
		for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
			try {
				if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
					throw new IOException("Choose a client folder without symbolic links or junctions.");
				}
			} catch (FileNotFoundException) {
			} catch (DirectoryNotFoundException) {
			}
		}
	}

	/// <summary>
	/// The temporary file sits beside the destination so Replace or Move stays on one volume, and
	/// it is removed if placing fails.
	/// </summary>
	static void AtomicWrite(string destination, byte[] content) {
		var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			File.WriteAllBytes(temporary, content);
			Place(temporary, destination);
		} finally {
			if (File.Exists(temporary)) {
				File.Delete(temporary);
			}
		}
	}

	/// <summary>
	/// File.Replace needs an existing destination, so new files are moved into place instead.
	/// </summary>
	static void Place(string source, string destination) {
		if (File.Exists(destination)) {
			File.Replace(source, destination, null);
		} else {
			File.Move(source, destination);
		}
	}

	internal sealed class Result {
		/// <summary>
		/// Offline is true only when the saved state was returned after a network failure.
		/// </summary>
		public ClientRelease Release;
		public bool Offline;
	}
}

/// <summary>
/// SynchronizeLocked reports Checking first, Downloading only when files changed, Installing only
/// when files changed or were dropped, and Complete last.
/// </summary>
internal enum InstallPhase {
	Checking,
	Downloading,
	Installing,
	Complete
}
