/*
 * Tests feed synthetic PCM into AudioBeatInput and raw samples into SpectrumBands, then check what
 * Read and Transients report.
 */
using WelraRen;
using Xunit;

namespace WelraRen.Tests;

public class AudioTests
{
    const int Rate = 44100;

    // Mono 16-bit PCM fed in 20 ms buffers, as the WaveIn callback delivers it.
    static void Feed(AudioBeatInput input, float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        // Each float is scaled to a short and stored little-endian, low byte first.
        for (int i = 0; i < samples.Length; i++) { short v = (short)(samples[i] * 32767); bytes[2 * i] = (byte)v; bytes[2 * i + 1] = (byte)(v >> 8); }
        // 1764 bytes is 882 samples, 20 ms at 44100 Hz; the last chunk may be shorter.
        for (int at = 0; at < bytes.Length; at += 1764) { var chunk = bytes.AsSpan(at, Math.Min(1764, bytes.Length - at)).ToArray(); input.Feed(chunk, chunk.Length); }
    }

    [Fact]
    public void ClickTrackGivesTempoOneSerialPerClickThenWaitsOnSilence()
    {
        var input = new AudioBeatInput();
        var track = new float[8 * Rate];
        // Sixteen 1 kHz bursts of 220 samples, spaced Rate/2 samples (half a second) apart, make
        // 120 BPM over the 8 s track.
        for (int click = 0; click < 16; click++)
            for (int i = 0; i < 220; i++) track[click * Rate / 2 + i] = .8f * MathF.Sin(2 * MathF.PI * 1000 * i / Rate);
        Feed(input, track);
        var (rms, bpm, confidence, serial, _, _) = input.Read();
        Assert.InRange(bpm, 117, 123);
        Assert.InRange(serial, 15, 17);
        Assert.True(confidence < 2.5);
        // Three seconds of zeros must bring RMS to 0 and push confidence past 2.5 without adding
        // to the serial.
        Feed(input, new float[3 * Rate]);
        (rms, _, confidence, var after, _, _) = input.Read();
        Assert.Equal(0, rms);
        Assert.Equal(serial, after);
        Assert.True(confidence > 2.5);
    }

    [Fact]
    public void ToneLandsInItsBandAndReadsAreCopies()
    {
        var bands = new SpectrumBands();
        for (int i = 0; i < 8192; i++) bands.Push(.5f * MathF.Sin(2 * MathF.PI * 1000 * i / Rate));
        var levels = bands.Read();
        Assert.True(levels[2] > .9);
        Assert.All(new[] { 0, 1, 3, 4 }, b => Assert.True(levels[b] < .1));
        // Writing into the returned arrays must not change later reads, so both calls have to
        // return copies.
        levels[2] = -1; bands.Transients()[2] = -1;
        Assert.True(bands.Read()[2] > .9);
        Assert.NotEqual(-1, bands.Transients()[2]);
    }
}
