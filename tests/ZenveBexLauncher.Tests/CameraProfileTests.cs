/*
 * Checks that CameraProfile.Normalize rewrites the user.ini in a given system folder into one
 * fixed camera and key layout. The file can be plain text or run through the encoding tool that is
 * embedded in the launcher assembly. Each test writes its own file into a fresh temporary folder.
 * The file with the .zenvebex-camera-backup suffix must hold the bytes from before the first
 * rewrite.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class CameraProfileTests
{
    private const string Original = "[Engine.Input]\r\nMiddleMouse=Jump\r\nF11=rmode 5\r\nEnter=Talk\r\n[Engine.LineagePlayerController]\r\n  MaxZoomingDist = 1000\r\nCameraViewHeightAdjust=12.0\r\n";
    /// <summary>
    /// Compared with Original, this text turns MiddleMouse into TurnBack, drops the F11 line, adds
    /// the two mouse wheel zoom lines and sets CameraViewHeightAdjust to 0.0. It keeps the indented
    /// MaxZoomingDist line exactly as written and appends three settings after a blank line, with
    /// no final line break.
    /// </summary>
    private const string Normalized = "[Engine.Input]\r\nMiddleMouse=TurnBack\r\nEnter=Talk\r\nMouseWheelDown=ZoomInPress Speed=20.0\r\nMouseWheelUp=ZoomOutPress Speed=20.0\r\n[Engine.LineagePlayerController]\r\n  MaxZoomingDist = 1000\r\nCameraViewHeightAdjust=0.0\r\n\r\nbUseHitCheckCamera=true\r\nHitCheckCameraMinDist=0\r\nMinZoomingDist=-200";

    [Fact]
    public void PlainTextIsNormalizedOnceWithOneBackup()
    {
        string system = StandIns.Temporary(), file = Path.Combine(system, "user.ini");
        File.WriteAllText(file, Original);
        Assert.True(CameraProfile.Normalize(system));
        Assert.Equal(Normalized, File.ReadAllText(file));
        // A second call on text that is already normalized returns false, so Normalize reports
        // only real changes.
        Assert.False(CameraProfile.Normalize(system));

        File.WriteAllText(file, Original.Replace("Jump", "Walk"));
        // This rewrite starts from different text, yet the backup still holds Original, so the
        // existing backup is not replaced.
        Assert.True(CameraProfile.Normalize(system));
        Assert.Equal(Original, File.ReadAllText(file + ".zenvebex-camera-backup"));
    }

    [Fact]
    public void MissingSectionsAreRefusedAndLeaveTheFile()
    {
        string system = StandIns.Temporary(), file = Path.Combine(system, "user.ini");
        File.WriteAllText(file, "[Engine.Input]\r\nMiddleMouse=Jump\r\n");
        // Without the player controller section, Normalize throws and the file keeps its exact
        // bytes.
        Assert.Throws<InvalidDataException>(() => CameraProfile.Normalize(system));
        Assert.Equal("[Engine.Input]\r\nMiddleMouse=Jump\r\n", File.ReadAllText(file));
    }

    [Theory]
    [InlineData("")]
    [InlineData(" -l")]
    public void EncodedFileGoesThroughTheEmbeddedToolInItsOwnMode(string mode)
    {
        string system = StandIns.Temporary(), file = Path.Combine(system, "user.ini");
        string tool = Path.Combine(system, "l2encdec.exe"), plain = Path.Combine(system, "plain.ini");
        using (Stream resource = typeof(CameraProfile).Assembly.GetManifestResourceStream("l2encdec.exe"))
        using (Stream output = File.Create(tool)) resource.CopyTo(output);
        File.WriteAllText(plain, Original, Encoding.GetEncoding(28591));
        Assert.Equal(0, StandIns.Run(tool, "-c encode" + mode + " -p 121 -o \"" + file + "\" \"" + plain + "\""));
        byte[] encoded = File.ReadAllBytes(file);

        Assert.True(CameraProfile.Normalize(system));
        byte[] result = File.ReadAllBytes(file);
        // The header string has 14 characters and UTF-16 uses 2 bytes for each, so it fills the
        // first 28 bytes of the rewritten file.
        Assert.Equal(Encoding.Unicode.GetBytes("Lineage2Ver121"), result.Take(28));
        // Decoding in the same mode shows that Normalize wrote the file back in the mode it found
        // it in.
        Assert.Equal(0, StandIns.Run(tool, "-c decode" + mode + " -o \"" + plain + "\" \"" + file + "\""));
        Assert.Equal(Normalized, File.ReadAllText(plain));
        Assert.Equal(encoded, File.ReadAllBytes(file + ".zenvebex-camera-backup"));
    }
}
