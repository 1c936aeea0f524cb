using NAudio.Wave;

namespace WelraRen;

/// <summary>
/// Live audio input with beat tracking: a WaveIn device captured as mono 44.1 kHz 16-bit. Every 512 samples
/// (about 11.6 ms) a rise of the log level well above its average counts as a beat; the tempo is the mean of the
/// last beat intervals that agree with their median. Confidence counts the beat periods since the last beat plus
/// 4 × the share of disagreeing intervals, so above 2.5 no beat is being followed.
/// </summary>
sealed class AudioBeatInput : IDisposable
{
    const int Rate = 44100, Hop = 512;
    readonly object gate = new();
    readonly SpectrumBands spectrum = new();
    readonly List<long> intervals = [];
    WaveInEvent? wave;
    double energy, rms, slow, averageRise;
    long samples, lastBeat = -10L * Rate;
    int serial, count;
    bool running;
    string status = "entrada parada";

    public void Start(int device)
    {
        wave = new WaveInEvent { DeviceNumber = device, WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 20 };
        wave.DataAvailable += (_, e) => Feed(e.Buffer, e.BytesRecorded);
        wave.RecordingStopped += (_, e) => { lock (gate) { running = false; status = e.Exception?.Message ?? "entrada parada"; } };
        wave.StartRecording();
        lock (gate) { running = true; status = "ok"; }
    }

    // The capture callback's path: 16-bit little-endian mono samples.
    internal void Feed(byte[] buffer, int bytes)
    {
        lock (gate)
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                float s = (short)(buffer[i] | buffer[i + 1] << 8) / 32768f;
                spectrum.Push(s); energy += s * s; samples++;
                if (++count < Hop) continue;
                rms = Math.Sqrt(energy / Hop); energy = 0; count = 0;
                double level = Math.Log(1 + 1000 * rms), rise = Math.Max(0, level - slow);
                slow += .3 * (level - slow);
                // At most one beat per 0.28 s (about 214 BPM); a gap over 1.6 s (under 40 BPM) gives no interval.
                if (rise > Math.Max(.5, 3 * averageRise) && samples - lastBeat > .28 * Rate)
                {
                    if (samples - lastBeat < 1.6 * Rate) { intervals.Add(samples - lastBeat); if (intervals.Count > 8) intervals.RemoveAt(0); }
                    lastBeat = samples; serial++;
                }
                averageRise += .05 * (rise - averageRise);
            }
    }

    /// <summary>Level (RMS), tempo (0 while unknown), confidence (lower is better), beat serial, running, status.</summary>
    public (double, double, double, int, bool, string) Read()
    {
        lock (gate)
        {
            if (intervals.Count < 2) return (rms, 0, 9, serial, running, status);
            double median = intervals.Order().ElementAt(intervals.Count / 2);
            var agree = intervals.Where(v => Math.Abs(v - median) < .2 * median).ToList();
            double period = agree.Average() / Rate;
            return (rms, 60 / period, (samples - lastBeat) / (double)Rate / period + 4 * (1 - agree.Count / (double)intervals.Count), serial, running, status);
        }
    }

    public double[] Bands() { lock (gate) return spectrum.Read(); }

    public double[] Onsets() { lock (gate) return spectrum.Transients(); }

    public void Dispose()
    {
        var w = wave; wave = null; w?.Dispose();
        lock (gate) { running = false; status = "entrada parada"; }
    }
}
