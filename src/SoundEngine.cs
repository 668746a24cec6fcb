using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace SelreTo;

/// <summary>
/// Generates one signature tone per achievement rarity tier and plays
/// it on the local machine.
/// </summary>
internal static class SoundEngine
{
    /// <summary>
    /// Resolve the on-disk WAV path for a rarity, synthesising it
    /// the first time it's requested. Idempotent: subsequent calls
    /// return immediately when the file already exists and is
    /// non-empty. Calls run one at a time, so two chimes of one tier
    /// never write or read a half-written file.
    /// </summary>
    /// <param name="kind">
    /// One of: <c>common</c>, <c>uncommon</c>, <c>rare</c>,
    /// <c>very_rare</c>, <c>ultra_rare</c>, <c>set_complete</c>.
    /// Anything else (including null / empty) falls back to
    /// <c>common</c>.
    /// </param>
    /// <param name="soundDir">
    /// Destination directory. Created if missing. The WAVs are not
    /// cleaned up, so later calls re-use them.
    /// </param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static string EnsureWav(string kind, string soundDir)
    {
        Directory.CreateDirectory(soundDir);
        var k = (kind ?? "common").Trim().ToLowerInvariant();
        // Order matters because this is a substring match. "very_rare" and "ultra_rare" both
        // contain "rare", so ultra and very are checked first. Unknown, empty or null kinds end up
        // as "common".
        var norm =
            k.Contains("set_complete") ? "set_complete" :
            k.Contains("ultra") ? "ultra" :
            k.Contains("very") ? "very" :
            k.Contains("uncommon") ? "uncommon" :
            k.Contains("rare") ? "rare" :
            "common";
        // Kinds that normalise to the same tier share one file.
        var path = Path.Combine(soundDir, $"chime_{norm}.wav");
        // A file of 100 bytes or fewer, such as a 44-byte header with no samples, is treated as
        // missing and rewritten.
        if (File.Exists(path) && new FileInfo(path).Length > 100) return path;

        // Note spec: one or more sine partials per note, with
        // start offset and duration in seconds. Amplitudes stay
        // at or below 0.32 - these are notification chimes,
        // not ringers.
        List<NoteSpec> notes;
        switch (norm)
        {
            case "set_complete":
                // Chord progression C - F - G - C, each chord
                // starting 0.16 s after the previous one, with a
                // sustained finisher.
                notes = new List<NoteSpec>
                {
                    new NoteSpec { Freqs = new[]{ 261.63, 329.63, 392.00 }, Start = 0.00, Dur = 0.28, Amp = 0.28 },
                    new NoteSpec { Freqs = new[]{ 349.23, 440.00, 523.25 }, Start = 0.16, Dur = 0.28, Amp = 0.28 },
                    new NoteSpec { Freqs = new[]{ 392.00, 493.88, 587.33 }, Start = 0.32, Dur = 0.28, Amp = 0.28 },
                    new NoteSpec { Freqs = new[]{ 523.25, 659.25, 783.99, 1046.50 }, Start = 0.48, Dur = 0.90, Amp = 0.32 },
                };
                break;
            case "ultra":
                // Fast E-major run that resolves up an octave:
                // E5 -> G#5 -> B5 -> E6 -> G#6 over an E4.
                notes = new List<NoteSpec>
                {
                    new NoteSpec { Freqs = new[]{ 659.25 }, Start = 0.00, Dur = 0.45, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 830.61 }, Start = 0.08, Dur = 0.45, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 987.77 }, Start = 0.16, Dur = 0.50, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 1318.51 }, Start = 0.24, Dur = 0.60, Amp = 0.32 },
                    new NoteSpec { Freqs = new[]{ 1661.22, 329.63 }, Start = 0.32, Dur = 0.85, Amp = 0.32 },
                };
                break;
            case "very":
                // D-major arpeggio ascending into an octave-up
                // sustained D6. Four notes, ~0.95 s total.
                notes = new List<NoteSpec>
                {
                    new NoteSpec { Freqs = new[]{ 587.33 }, Start = 0.00, Dur = 0.40, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 739.99 }, Start = 0.09, Dur = 0.42, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 880.00 }, Start = 0.18, Dur = 0.48, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 1174.66 }, Start = 0.27, Dur = 0.68, Amp = 0.32 },
                };
                break;
            case "uncommon":
                // B4 -> E5 perfect-fourth pair - clear notification
                // up-tone.
                notes = new List<NoteSpec>
                {
                    new NoteSpec { Freqs = new[]{ 493.88 }, Start = 0.00, Dur = 0.36, Amp = 0.29 },
                    new NoteSpec { Freqs = new[]{ 659.25 }, Start = 0.10, Dur = 0.48, Amp = 0.31 },
                };
                break;
            case "rare":
                // Major triad ascending arpeggio C5-E5-G5. The
                // classic "ding".
                notes = new List<NoteSpec>
                {
                    new NoteSpec { Freqs = new[]{ 523.25 }, Start = 0.00, Dur = 0.38, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 659.25 }, Start = 0.10, Dur = 0.42, Amp = 0.30 },
                    new NoteSpec { Freqs = new[]{ 783.99 }, Start = 0.20, Dur = 0.58, Amp = 0.32 },
                };
                break;
            default: // common
                // A4 -> C#5 major third - the gentlest
                // notification.
                notes = new List<NoteSpec>
                {
                    new NoteSpec { Freqs = new[]{ 440.00 }, Start = 0.00, Dur = 0.34, Amp = 0.27 },
                    new NoteSpec { Freqs = new[]{ 554.37 }, Start = 0.11, Dur = 0.46, Amp = 0.30 },
                };
                break;
        }

        // Length is the latest note end plus a 0.06 s tail. For common this is max(0.34, 0.11 +
        // 0.46) + 0.06 = 0.63 s, so numSamples = ceil(0.63 * 22050) = 13892 and dataSize = 27784
        // bytes.
        double total = 0;
        foreach (var n in notes) total = Math.Max(total, n.Start + n.Dur);
        total += 0.06; // tail

        // The highest component is the 2nd harmonic of 1661.22 Hz, about 3322 Hz, which is below
        // the 11025 Hz Nyquist limit of this rate.
        const int sampleRate = 22050;
        int numSamples = (int)Math.Ceiling(total * sampleRate);
        int dataSize = numSamples * 2; // 16-bit PCM mono

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);

        // Standard 44-byte PCM WAV header.
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size field is the whole file minus its first 8 bytes, which is 36 header bytes
        // plus the data.
        bw.Write(36 + dataSize);
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);            // PCM fmt chunk size
        bw.Write((short)1);      // PCM
        bw.Write((short)1);      // mono
        bw.Write(sampleRate);    // sample rate
        // Byte rate is sampleRate * block align (2 bytes per mono 16-bit frame), which gives
        // 44100.
        bw.Write(sampleRate * 2); // byte rate
        bw.Write((short)2);      // block align
        bw.Write((short)16);     // bits per sample
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);

        for (int i = 0; i < numSamples; i++)
        {
            double t = (double)i / sampleRate;
            double v = 0;
            foreach (var n in notes)
            {
                double tt = t - n.Start;
                // Each note sounds only inside [Start, Start + Dur]. Dur must be positive because
                // it divides the decay exponent.
                if (tt < 0 || tt > n.Dur) continue;

                // Attack: 15 ms ramp from 0 -> 1 (kills the
                // "click" at note onset).
                // Decay: e ^ (-3.6 * (tt / Dur)) - an exponential
                // ring-out over the note's duration.
                double envelope =
                    Math.Min(1.0, tt / 0.015) *
                    Math.Exp(-3.6 * (tt / n.Dur));
                // Dividing by the square root of the partial count keeps chords from getting
                // louder with more notes. A three-note chord at 0.28 gives about 0.162 per
                // partial, and the four-note finisher at 0.32 gives 0.16.
                double amp = n.Amp / Math.Sqrt(n.Freqs.Length);
                foreach (var f in n.Freqs)
                {
                    // Fundamental + a small 2nd-harmonic shimmer
                    // (18 % amplitude) so the tone reads as
                    // "bell-like" rather than "phone-tone".
                    v += amp * envelope *
                         (0.82 * Math.Sin(2 * Math.PI * f * tt) +
                          0.18 * Math.Sin(2 * Math.PI * f * 2 * tt));
                }
            }

            // Symmetric clip at +/-0.95. Without this overlapping
            // notes and chords can briefly exceed the signed-16-bit
            // range on a sample-by-sample add.
            double sample = Math.Max(-0.95, Math.Min(0.95, v));
            // After the clip, the largest value written is round(0.95 * 32767) = 31129.
            // BinaryWriter writes it little-endian, as WAV expects.
            bw.Write((short)Math.Round(sample * 32767));
        }

        return path;
    }

    /// <summary>
    /// Play the rarity's WAV through the standard Windows
    /// <c>SoundPlayer</c>, with the file generated lazily
    /// the first time. No-op when <paramref name="enabled"/> is
    /// false; never throws on a missed playback so the caller
    /// can call it inline.
    /// </summary>
    /// <param name="kind">Rarity key (same values as <see cref="EnsureWav"/>).</param>
    /// <param name="soundDir">Destination directory.</param>
    /// <param name="enabled">Whether to actually play.</param>
    public static void PlayAsync(string kind, string soundDir, bool enabled)
    {
        // Nothing is generated or played when disabled, so no WAV is created.
        if (!enabled) return;
        // Run on a Task so a slow / blocked output device doesn't
        // tie up the calling thread.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Generation runs on the background task too, so the first call for a tier does
                // not block the caller.
                var path = EnsureWav(kind, soundDir);
                using var player = new System.Media.SoundPlayer(path);
                player.Play();
            }
            catch { /* sound is cosmetic; never crash the caller */ }
        });
    }

    /// <summary>
    /// Freqs holds the partials in Hz. Start and Dur are in seconds from the start of the clip, and
    /// Amp is the peak level before the chord split.
    /// </summary>
    private sealed class NoteSpec
    {
        public double[] Freqs = null!;
        public double Start;
        public double Dur;
        public double Amp;
    }
}
