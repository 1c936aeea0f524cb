/*
 * Turns a stream of mono samples into five band levels and five transient scores. Push stores
 * samples in a 4096-sample ring. Once the ring is full, every 1024th push runs a Hann-windowed FFT
 * over the ring, oldest sample first. Read and Transients return copies of the latest values.
 */
#nullable disable

using NAudio.Dsp;
using System;
using System.Linq;

namespace WelraRen;

internal sealed class SpectrumBands
{
    private const int N = 4096, Rate = 44100;
    /// <summary>
    /// The five bands lie between consecutive edges. Bins are 44100/4096 ≈ 10.77 Hz wide, so the
    /// 20–60 Hz band takes bins 2 through 5.
    /// </summary>
    private static readonly double[] edges = [20, 60, 250, 2000, 6000, 20000];
    private readonly float[] ring = new float[N];
    private readonly Complex[] fft = new Complex[N];
    private readonly double[] window = Enumerable.Range(0, N)
        .Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1))).ToArray();
    private readonly double[] levels = new double[5];
    private readonly double[] peaks = Enumerable.Repeat(0.015, 5).ToArray();
    private readonly double[] previous = new double[5], fluxBase = new double[5], transients = new double[5];
    private int pos, filled, hop;

    public void Push(float sample)
    {
        ring[pos] = sample;
        pos = (pos + 1) % N;
        filled = Math.Min(N, filled + 1);
        // Analysis waits for the first 4096 samples, then repeats every 1024, about every 23 ms if
        // samples really arrive at 44,100 Hz.
        if (++hop < 1024 || filled < N) return;
        hop = 0;
        for (int i = 0; i < N; i++)
        {
            fft[i].X = (float)(ring[(pos + i) % N] * window[i]);
            fft[i].Y = 0;
        }
        FastFourierTransform.FFT(true, 12, fft);

        for (int band = 0; band < 5; band++)
        {
            double energy = 0;
            for (int i = 1; i < N / 2; i++)
            {
                double hz = i * (double)Rate / N;
                if (hz < edges[band] || hz >= edges[band + 1]) continue;
                energy += fft[i].X * fft[i].X + fft[i].Y * fft[i].Y;
            }
            double magnitude = Math.Sqrt(energy * 2 / 0.375);
            double logLevel = Math.Log(1 + 1000 * magnitude);
            // Only increases in log level count. fluxBase keeps their running average, and a rise
            // must exceed 1.3 times that average to register. The resulting score then decays by
            // 0.72 each hop.
            double rise = Math.Max(0, logLevel - previous[band]);
            previous[band] = logLevel;
            fluxBase[band] += 0.06 * (rise - fluxBase[band]);
            double impulse = magnitude > 0.001
                ? Math.Clamp((rise - fluxBase[band] * 1.3) / Math.Max(0.1, fluxBase[band] * 3), 0, 1) : 0;
            transients[band] = Math.Max(impulse, transients[band] * 0.72);

            // Escala dinâmica por faixa: nenhum grave morto poluído por outras frequências.
            peaks[band] = Math.Max(0.015, Math.Max(magnitude, peaks[band] * 0.997));
            // Peaks fall 0.3% per hop with a 0.015 floor. Levels move toward their target by 0.55
            // when rising and 0.16 when falling, so attacks are faster than releases.
            double target = magnitude < 0.001 ? 0 : Math.Clamp(magnitude / peaks[band], 0, 1);
            levels[band] += (target > levels[band] ? 0.55 : 0.16) * (target - levels[band]);
        }
    }
    public double[] Transients() => (double[])transients.Clone();

    public double[] Read() => (double[])levels.Clone();
}
