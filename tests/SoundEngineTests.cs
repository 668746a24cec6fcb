namespace SelreTo.Tests;

public class SoundEngineTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so the reuse and stub checks never see files written
    /// by another test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "selreto-sound-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Theory]
    [InlineData("Ultra Rare", "chime_ultra.wav")]
    [InlineData("very_rare", "chime_very.wav")]
    [InlineData("Uncommon", "chime_uncommon.wav")]
    [InlineData("Rare", "chime_rare.wav")]
    [InlineData("set_complete", "chime_set_complete.wav")]
    [InlineData(null, "chime_common.wav")]
    public void EnsureWav_MapsKindToTier(string? kind, string file)
    {
        // A null kind falls back to the common chime. Case, spaces and underscores all resolve to
        // the same tier file.
        Assert.Equal(Path.Combine(_dir, file), SoundEngine.EnsureWav(kind!, _dir));
    }

    [Fact]
    public void EnsureWav_WritesPcmWavOfNotesLength()
    {
        var bytes = File.ReadAllBytes(SoundEngine.EnsureWav("common", _dir));
        // Common: 0.11 + 0.46 + 0.06 s tail at 22050 Hz, 16-bit mono.
        Assert.Equal(44 + 13892 * 2, bytes.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size field counts everything after its own 8 bytes ("RIFF" plus the size
        // itself).
        Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
        Assert.Equal(22050, BitConverter.ToInt32(bytes, 24));
        Assert.Equal(13892 * 2, BitConverter.ToInt32(bytes, 40));
    }

    [Fact]
    public void EnsureWav_ReusesWrittenFileButRewritesStubs()
    {
        string path = Path.Combine(_dir, "chime_rare.wav");
        Directory.CreateDirectory(_dir);
        // A header-only file counts as a stub and must be regenerated. A larger file, like the 500
        // bytes below, is reused untouched, so the decision rests on size rather than content.
        File.WriteAllBytes(path, new byte[44]);
        SoundEngine.EnsureWav("rare", _dir);
        Assert.True(new FileInfo(path).Length > 100);

        File.WriteAllBytes(path, new byte[500]);
        SoundEngine.EnsureWav("rare", _dir);
        Assert.Equal(500, new FileInfo(path).Length);
    }

    [Fact]
    public void PlayAsync_WritesNothingWhenSoundIsOff()
    {
        SoundEngine.PlayAsync("rare", _dir, false);
        // Playback runs in the background, so the test waits before checking that not even the
        // folder was created.
        Thread.Sleep(300);
        Assert.False(Directory.Exists(_dir));
    }
}
