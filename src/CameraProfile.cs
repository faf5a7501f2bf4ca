/*
 * Rewrites the game's user.ini so fixed input bindings and camera values are present, and writes
 * the file back only when something changes. Normalize checks for the client's UTF-16 header. If
 * it is there, NormalizeEncrypted unpacks an embedded tool to a temporary folder, decodes through
 * Run, normalizes the plain text and encodes it again. Otherwise NormalizeText works on the bytes
 * directly, walking sections and using AddMissing to append required keys a section lacked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

internal static class CameraProfile
{
    /// <summary>
    /// Code page 28591 is ISO-8859-1, which maps every byte to one character, so text without a
    /// byte-order mark round-trips byte for byte.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private static readonly byte[] ClientHeader = Encoding.Unicode.GetBytes("Lineage2Ver");
    /// <summary>
    /// In [Engine.Input], a binding whose value contains one of these commands as a whole word is
    /// dropped.
    /// </summary>
    private static readonly Regex DebugInput = new Regex(@"\b(?:rmode|rmd[12]|wireframe|setcameradist|debugcamera|cameraviewheightadjust)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Dictionary<string, string> Input = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "MiddleMouse", "TurnBack" },
        { "MouseWheelDown", "ZoomInPress Speed=20.0" },
        { "MouseWheelUp", "ZoomOutPress Speed=20.0" }
    };
    private static readonly Dictionary<string, string> Camera = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "CameraViewHeightAdjust", "0.0" },
        { "bUseHitCheckCamera", "true" },
        { "HitCheckCameraMinDist", "0" },
        { "MaxZoomingDist", "1000" },
        { "MinZoomingDist", "-200" }
    };

    /// <summary>
    /// Returns true only when the file was rewritten, and false when it is absent or already
    /// matches.
    /// </summary>
    internal static bool Normalize(string systemFolder)
    {
        string path = Path.Combine(systemFolder, "user.ini");
        if (!File.Exists(path)) return false;
        // A reparse point, such as a symbolic link, is refused rather than followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The camera settings file must be stored in the game folder.");
        if (new FileInfo(path).Length > 1048576)
            throw new InvalidDataException("The camera settings file is larger than expected.");
        byte[] original = File.ReadAllBytes(path);
        bool encrypted = original.Take(ClientHeader.Length).SequenceEqual(ClientHeader);
        byte[] normalized = encrypted ? NormalizeEncrypted(original) : NormalizeText(original);
        if (normalized.SequenceEqual(original)) return false;

        string temporary = path + ".camera-" + Guid.NewGuid().ToString("N");
        string backup = path + ".zenvebex-camera-backup";
        try
        {
            File.WriteAllBytes(temporary, normalized);
            // The file is read again just before the swap; if the game rewrote it meanwhile,
            // replacing it would lose that change, so the update stops.
            if (!File.ReadAllBytes(path).SequenceEqual(original))
                throw new IOException("The game changed its settings. Close it before opening the launcher again.");
            // The backup is created only on the first rewrite; later runs pass null, so the
            // earliest copy is kept.
            File.Replace(temporary, path, File.Exists(backup) ? null : backup);
        }
        finally { File.Delete(temporary); }
        return true;
    }

    private static byte[] NormalizeEncrypted(byte[] original)
    {
        // The three UTF-16 characters after the 22-byte header, bytes 22 to 27, hold the protocol
        // number that is passed back to the encoder; NumberStyles.None accepts digits only.
        string protocol = Encoding.Unicode.GetString(original, ClientHeader.Length, 6);
        int value;
        if (!int.TryParse(protocol, NumberStyles.None, CultureInfo.InvariantCulture, out value))
            throw new InvalidDataException("The camera settings file has an invalid header.");

        string folder = Path.Combine(Path.GetTempPath(), "ZenveBex-Camera-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string tool = Path.Combine(folder, "l2encdec.exe");
        string source = Path.Combine(folder, "user.ini");
        string decoded = Path.Combine(folder, "decoded.ini");
        string encoded = Path.Combine(folder, "encoded.ini");
        try
        {
            using (Stream tooling = Assembly.GetExecutingAssembly().GetManifestResourceStream("l2encdec.exe"))
            using (Stream output = File.Create(tool)) tooling.CopyTo(output);
            File.WriteAllBytes(source, original);
            // Decoding is tried normally first, then retried with the -l flag, which the encoding
            // then keeps so the file stays in the format the game read.
            bool legacy = !Run(tool, "decode", false, null, source, decoded);
            if (legacy && !Run(tool, "decode", true, null, source, decoded))
                throw new InvalidDataException("Could not read the game camera settings.");
            byte[] plain = File.ReadAllBytes(decoded);
            byte[] normalized = NormalizeText(plain);
            // If the decoded text already matches, the original bytes are returned without
            // re-encoding, so Normalize sees no change.
            if (normalized.SequenceEqual(plain)) return original;
            File.WriteAllBytes(decoded, normalized);
            if (!Run(tool, "encode", legacy, protocol, decoded, encoded))
                throw new InvalidDataException("Could not update the game camera settings.");
            return File.ReadAllBytes(encoded);
        }
        finally
        {
            // File.Delete ignores names that were never created, and the folder must be empty for
            // the non-recursive Directory.Delete.
            foreach (string file in new[] { tool, source, decoded, encoded }) File.Delete(file);
            Directory.Delete(folder);
        }
    }

    /// <summary>
    /// Returns true when the tool exits with code 0 and leaves a non-empty output file; legacy
    /// encode with protocol 123 builds -c encode -l -p 123 -o "&lt;output&gt;" "&lt;source&gt;".
    /// </summary>
    private static bool Run(string tool, string action, bool legacy, string protocol, string source, string output)
    {
        ProcessStartInfo info = new ProcessStartInfo(tool,
            "-c " + action + (legacy ? " -l" : "") + (protocol == null ? "" : " -p " + protocol)
            + " -o \"" + output + "\" \"" + source + "\"")
        {
            WorkingDirectory = Path.GetDirectoryName(tool),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The old output is removed first so a file left from an earlier attempt is not taken as
        // success.
        File.Delete(output);
        using (Process process = Process.Start(info))
        {
            // After 8 seconds the tool is killed and waited for, so its files are released before
            // the caller's cleanup deletes them.
            if (!process.WaitForExit(8000))
            {
                process.Kill();
                process.WaitForExit();
                throw new IOException("Updating the game camera settings timed out.");
            }
            return process.ExitCode == 0 && File.Exists(output) && new FileInfo(output).Length > 0;
        }
    }

    private static byte[] NormalizeText(byte[] original)
    {
        // UTF-16 LE and UTF-8 are recognised by their byte-order marks; anything else is read as
        // Latin-1, and the same preamble is written back at the end.
        Encoding encoding = original.Take(2).SequenceEqual(Encoding.Unicode.GetPreamble())
            ? Encoding.Unicode
            : original.Take(3).SequenceEqual(Encoding.UTF8.GetPreamble()) ? Encoding.UTF8 : Latin1;
        byte[] preamble = encoding.GetPreamble();
        string text = encoding.GetString(original, preamble.Length, original.Length - preamble.Length);
        // Line endings are kept as found: CRLF if any appears, otherwise LF.
        string line = text.Contains("\r\n") ? "\r\n" : "\n";
        string[] lines = text.Split(new string[] { line }, StringSplitOptions.None);
        var result = new List<string>(lines.Length);
        Dictionary<string, string> settings = null;
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool input = false, sawInput = false, sawCamera = false;

        foreach (string raw in lines)
        {
            string trimmed = raw.Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                // Before a new header, keys the previous section lacked are appended, so they land
                // after its last line, including blank lines before the header.
                AddMissing(result, settings, present);
                present.Clear();
                input = trimmed.Equals("[Engine.Input]", StringComparison.OrdinalIgnoreCase);
                bool camera = trimmed.Equals("[Engine.LineagePlayerController]", StringComparison.OrdinalIgnoreCase);
                settings = input ? Input : camera ? Camera : null;
                sawInput |= input;
                sawCamera |= camera;
            }
            int split = trimmed.IndexOf('=');
            // Only key=value lines inside the two known sections are examined; lines starting with
            // ';' are kept as they are.
            if (settings != null && split > 0 && !trimmed.StartsWith(";", StringComparison.Ordinal))
            {
                string key = trimmed.Substring(0, split).Trim();
                string desired;
                if (settings.TryGetValue(key, out desired))
                {
                    present.Add(key);
                    // Values compare by exact trimmed text, so "bUseHitCheckCamera = true" stays
                    // as written while "bUseHitCheckCamera=True" becomes
                    // "bUseHitCheckCamera=true".
                    result.Add(trimmed.Substring(split + 1).Trim() == desired ? raw : key + "=" + desired);
                    continue;
                }
                // Any other binding in the input section is dropped when its value names a listed
                // debug command, for example "F9=wireframe".
                if (input && DebugInput.IsMatch(trimmed.Substring(split + 1))) continue;
            }
            result.Add(raw);
        }
        // The last section has no following header, so its missing keys are added here.
        AddMissing(result, settings, present);
        // Throwing here makes Normalize write nothing when either section is absent.
        if (!sawInput || !sawCamera) throw new InvalidDataException("The required camera settings sections are missing.");
        return preamble.Concat(encoding.GetBytes(string.Join(line, result.ToArray()))).ToArray();
    }

    private static void AddMissing(List<string> result, Dictionary<string, string> settings, HashSet<string> present)
    {
        if (settings == null) return;
        foreach (KeyValuePair<string, string> setting in settings)
            if (!present.Contains(setting.Key)) result.Add(setting.Key + "=" + setting.Value);
    }
}
