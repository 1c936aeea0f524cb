/*
 * Drives the 39-channel segmented bar fixture and the beat clock that feeds the automatic show.
 * AtomicControls binds panel controls straight to the atomic* fields, and RenderAtomicSegments
 * reads those fields on every frame to fill the fixture's eight RGB and eight white segments. Its
 * beat and band inputs come from AudioAutoBeat, which integrates a BPM estimate from the audio
 * input and keeps a one-second history so a positive offset can replay delayed data. StartAuto and
 * StopAuto switch auto mode: StartAuto resets the audio phase, and StopAuto hands moving-head
 * positions back to the manual frame before blacking out the lights.
 */
using System.Net.Http;
using System.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WelraRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The last entry, "Alternar padrões", must stay last: RenderAtomicSegments cycles through
        /// Length - 1 entries so that it never picks itself.
        /// </summary>
        static readonly string[] AtomicPatterns = { "Chase RGB", "Onda RGB", "Pares alternados", "Centro para fora", "Arco-íris", "Respiração", "Ping-pong", "Meteor", "Faísca suave", "Explosão central", "Split lateral", "Onda dupla", "Escada", "Flash alternado", "Cruzado RGB/branco", "Perseguição 3 pontos", "Rainbow segmentado", "Pulso global", "Aleatório suave", "Alternar padrões" };
        static readonly string[] AtomicWhitePatterns = { "Chase branco", "Chase reverso branco", "Respiração", "Espelho suave", "Meteor branco", "Ping-pong branco", "Fixo", "Flash branco alternado" };
        bool atomicSegments, atomicWhite, atomicRgbHardwareStrobe, atomicWhiteHardwareStrobe;
        string atomicPattern = AtomicPatterns[0], atomicWhitePattern = AtomicWhitePatterns[0];
        double atomicCycle = 4, atomicWhiteLevel = 100;
        double atomicRgbStrobe, atomicRgbMode, atomicRgbSpeed;
        double atomicWhiteStrobe, atomicWhiteMode, atomicWhiteSpeed;
        /// <summary>
        /// Matches only this exact role order: dimmer, the three RGB control channels, eight
        /// red/green/blue triples, the three white control channels, then eight whites. That is 4 +
        /// 24 + 3 + 8 = 39, the fixed offsets that RenderAtomicSegments writes to.
        /// </summary>
        static bool IsAtomic39(Fixture f) => f.Roles.Length == 39 &&
            f.Roles.SequenceEqual(new[] { "dimmer", "strobeRGB", "modeRGB", "speedRGB" }
                .Concat(Enumerable.Range(0, 8).SelectMany(_ => new[] { "red", "green", "blue" })).Concat(new[] { "strobeWhite", "modeWhite", "speedWhite" }).Concat(Enumerable.Repeat("white", 8)));
        /// <summary>
        /// Each control writes its field straight through a lambda, so the next rendered frame
        /// picks up the change without any refresh step.
        /// </summary>
        void AtomicControls(Panel p)
        {
            p.Children.Add(T("", 16)); p.Children.Add(T("", 14));
            AutoCheck(p, "Efeitos por segmento 39CH", atomicSegments, v => atomicSegments = v);
            AutoChoice(p, "Animação RGB", AtomicPatterns, atomicPattern, v => atomicPattern = v);
            AutoSlider(p, "Ciclo RGB (batidas)", .5, 32, atomicCycle, v => atomicCycle = v);
            AutoCheck(p, "Segmentos brancos", atomicWhite, v => atomicWhite = v);
            AutoChoice(p, "Animação dos segmentos brancos", AtomicWhitePatterns, atomicWhitePattern, v => atomicWhitePattern = v);
            AutoSlider(p, "Limite branco (%)", 0, 100, atomicWhiteLevel, v => atomicWhiteLevel = v);
            p.Children.Add(T("", 12));
            AutoCheck(p, "Usar strobo/mode interno RGB (CH2–CH4)", atomicRgbHardwareStrobe, v => atomicRgbHardwareStrobe = v);
            // These sliders hold raw DMX values from 0 to 255. RenderAtomicSegments truncates them
            // to int and sends them only while the matching hardware-strobe checkbox is on.
            AutoSlider(p, "CH2 • Strobo RGB", 0, 255, atomicRgbStrobe, v => atomicRgbStrobe = v);
            AutoSlider(p, "CH3 • Modo RGB", 0, 255, atomicRgbMode, v => atomicRgbMode = v);
            AutoSlider(p, "CH4 • Velocidade RGB", 0, 255, atomicRgbSpeed, v => atomicRgbSpeed = v);
            AutoCheck(p, "Usar strobo/mode interno branco (CH29–CH31)", atomicWhiteHardwareStrobe, v => atomicWhiteHardwareStrobe = v);
            AutoSlider(p, "CH29 • Strobo branco", 0, 255, atomicWhiteStrobe, v => atomicWhiteStrobe = v);
            AutoSlider(p, "CH30 • Modo branco", 0, 255, atomicWhiteMode, v => atomicWhiteMode = v);
            AutoSlider(p, "CH31 • Velocidade branco", 0, 255, atomicWhiteSpeed, v => atomicWhiteSpeed = v);
        }
        /// <summary>
        /// Writes one fixture's 39 channels into frame. Segment colour comes from the palette, or
        /// from bytes already in the frame when colours are off, scaled by the RGB pattern. The
        /// white level depends only on the white pattern, the white limit and band 0. The master
        /// dimmer is set last from level.
        /// </summary>
        void RenderAtomicSegments(byte[] frame, Fixture f, int fixtureIndex, double beat, string[] palette, int colorIndex, double level, double[] bands, bool audioActive, bool colors)
        {
            // Fixture addresses are 1-based. A fixture whose 39 channels would run past the end of
            // the frame is skipped entirely.
            int a = f.Address - 1;
            if (a < 0 || a + 39 > frame.Length)
                return;
            // Band influence only applies while audio is active. audioBandAmount is a percentage,
            // so 60 becomes 0.6.
            double bandAmount = audioActive ? audioBandAmount / 100 : 0;
            // The cycle length is floored at half a beat, which also prevents division by zero.
            // progress counts cycles, not beats.
            double period = Math.Max(.5, atomicCycle);
            double progress = beat / period;
            // The lit segment advances eight steps per cycle, and each fixture is offset by its
            // index. Example: beat 3 with a 4-beat cycle gives progress .75, so 6 + fixtureIndex 1
            // = 7 and head 7.
            int head = PositiveMod((int)Math.Floor(progress * 8 + fixtureIndex), 8);
            // The alternating mode switches pattern every 4 cycles. Example: progress 9 gives 9 /
            // 4 = 2.25, floor 2, index 2 = "Pares alternados".
            string pattern = atomicPattern == "Alternar padrões"
                ? AtomicPatterns[PositiveMod((int)Math.Floor(progress / 4), AtomicPatterns.Length - 1)]
                : atomicPattern;
            // The internal strobe, mode and speed channels are forced to 0 whenever their checkbox
            // is off, so values left on the sliders never leak into the output.
            Set(frame, f, "strobeRGB", atomicRgbHardwareStrobe ? (int)atomicRgbStrobe : 0);
            Set(frame, f, "modeRGB", atomicRgbHardwareStrobe ? (int)atomicRgbMode : 0);
            Set(frame, f, "speedRGB", atomicRgbHardwareStrobe ? (int)atomicRgbSpeed : 0);
            Set(frame, f, "strobeWhite", atomicWhiteHardwareStrobe ? (int)atomicWhiteStrobe : 0);
            Set(frame, f, "modeWhite", atomicWhiteHardwareStrobe ? (int)atomicWhiteMode : 0);
            Set(frame, f, "speedWhite", atomicWhiteHardwareStrobe ? (int)atomicWhiteSpeed : 0);

            for (int s = 0; s < 8; s++)
            {
                // A raised cosine from 0 to 1 that peaks on segment s when the fractional part of
                // progress equals s / 8, which makes the wave travel once along the bar per cycle.
                double smooth = .5 + .5 * Math.Cos(Math.Tau * (progress - s / 8.0));
                // Distance of a segment from the bar's centre: 3.5 for segments 0 and 7, and 0.5
                // for segments 3 and 4.
                double edge = Math.Abs(s - 3.5);
                // Each pattern yields a brightness factor. Unlit segments keep a small floor such
                // as .08 rather than 0. With segment effects off, every segment runs at full
                // factor.
                double rgb = atomicSegments ? pattern switch
                {
                    "Chase RGB" => s == head ? 1 : .08,
                    "Chase reverso" => s == 7 - head ? 1 : .08,
                    "Espelho" => Math.Min(s, 7 - s) == head % 4 ? 1 : .08,
                    "Onda RGB" => .12 + .88 * smooth,
                    "Pares alternados" => (s + (int)Math.Floor(progress * 2)) % 2 == 0 ? 1 : .08,
                    "Centro para fora" => Math.Abs(edge - (head % 4 + .5)) < .75 ? 1 : .08,
                    "Arco-íris" => .65 + .35 * smooth,
                    "Respiração" => .15 + .85 * (.5 - .5 * Math.Cos(progress * 2 * Math.PI)),
                    "Ping-pong" => s == PingPong(head) ? 1 : .08,
                    "Meteor" => TrailMask(s, head, 3, .12),
                    "Faísca suave" => .12 + .88 * SmoothSpark(s, Math.Floor(progress * 4), fixtureIndex),
                    "Explosão central" => Math.Abs(edge - (PositiveMod((int)Math.Floor(progress * 4), 4) + .5)) < .8 ? 1 : .08,
                    "Split lateral" => ((s < 4 ? s == PositiveMod(head, 4) : 7 - s == PositiveMod(7 - head, 4)) ? 1 : .08),
                    "Onda dupla" => .12 + .88 * (.5 + .5 * Math.Cos(Math.Tau * (progress * 2 - s / 4.0))),
                    "Escada" => s <= head ? 1 : .08,
                    "Flash alternado" => ((int)Math.Floor(progress * 2) + s) % 2 == 0 ? 1 : .08,
                    "Cruzado RGB/branco" => s == head ? 1 : .12,
                    "Perseguição 3 pontos" => PositiveMod(s - head, 8) < 3 ? 1 : .08,
                    "Rainbow segmentado" => .7 + .3 * smooth,
                    "Pulso global" => .12 + .88 * (.5 + .5 * Math.Sin(progress * 2 * Math.PI)),
                    "Aleatório suave" => .18 + .82 * (.5 + .5 * Math.Sin((progress * .75 + s * .73 + fixtureIndex * .31) * 2 * Math.PI)),
                    _ => 1
                } : 1;
                // Blends in the bass band: with full band influence the factor ranges from .65 to
                // 1 following band 1, and with none it stays 1.
                rgb *= 1 - bandAmount * .35 + bandAmount * .35 * Band(bands, 1);
                // The RGB triples start after the four leading channels, so segment s begins at
                // offset 4 + 3s.
                int o = a + 4 + s * 3;
                if (colors && atomicSegments)
                {
                    // Rainbow patterns give every segment its own palette entry. The others share
                    // one entry per fixture, and the RGB/white cross pattern steps to a new colour
                    // every two segments.
                    var c = ColorFrom((pattern is "Arco-íris" or "Rainbow segmentado" ? palette[PositiveMod(colorIndex + s + fixtureIndex, palette.Length)] : palette[PositiveMod(colorIndex + (pattern == "Cruzado RGB/branco" ? s / 2 : 0) + fixtureIndex % palette.Length, palette.Length)]));
                    frame[o] = c.R; frame[o + 1] = c.G; frame[o + 2] = c.B;
                }
                // Scales whatever bytes are now in the triple, whether they came from the palette
                // or were already in the frame, and rounds and clamps the result to a byte.
                for (int c = 0; c < 3; c++)
                    frame[o + c] = (byte)Math.Clamp((int)Math.Round(frame[o + c] * rgb), 0, 255);

                // Unnamed white patterns, including "Espelho suave"'s neighbours not listed, fall
                // back to the travelling cosine wave.
                double white = atomicWhitePattern switch
                {
                    "Fixo" => 1,
                    "Respiração" => .12 + .88 * (.5 - .5 * Math.Cos(progress * 2 * Math.PI)),
                    "Espelho suave" => .12 + .88 * (.5 + .5 * Math.Cos(Math.Tau * (progress - Math.Min(s, 7 - s) / 4.0))),
                    "Chase branco" => s == head ? 1 : .05,
                    "Chase reverso branco" => s == 7 - head ? 1 : .05,
                    "Meteor branco" => TrailMask(s, head, 3, .08),
                    "Ping-pong branco" => s == PingPong(head) ? 1 : .05,
                    "Flash branco alternado" => ((int)Math.Floor(progress * 2) + s) % 2 == 0 ? 1 : .05,
                    _ => .12 + .88 * smooth
                };
                // With full band influence the whites follow the sub band entirely. With none, bw
                // stays at 1.
                double bw = 1 - bandAmount + bandAmount * Band(bands, 0);
                // White segments sit at offsets 31 to 38, after the three white control channels.
                // Example: limit 50%, pattern .5, bw 1 gives 255 × .5 × .5 = 63.75, which rounds
                // to 64. With white segments off they are zeroed.
                frame[a + 31 + s] = (byte)(atomicWhite ? Math.Clamp((int)Math.Round(255 * atomicWhiteLevel / 100 * white * bw), 0, 255) : 0);
            }
            Intensity(frame, f, (int)Math.Round(255 * level));
        }
        /// <summary>
        /// A modulo that never goes negative: PositiveMod(-1, 8) is 7, where % alone would give -1.
        /// </summary>
        static int PositiveMod(int value, int mod) => (value % mod + mod) % mod;
        /// <summary>
        /// Folds steps 0–7 into 0,1,2,3,3,2,1,0 so a chase bounces back from the end of the bar.
        /// </summary>
        static int PingPong(int step) => step < 4 ? step : 7 - step;
        /// <summary>
        /// Brightness of a segment behind a moving head. Example: head 5, length 3, floor .12 gives
        /// segment 5 = 1, segment 4 = 1 − .88 × 1/2 = .56, segment 3 = .12, and every other segment
        /// = .12.
        /// </summary>
        static double TrailMask(int segment, int head, int length, double floor)
        {
            int back = PositiveMod(head - segment, 8);
            return back < length ? 1 - (1 - floor) * back / Math.Max(1, length - 1) : floor;
        }
        static double SmoothSpark(int segment, double beatStep, int fixture)
        {
            // Takes the fractional part of a scaled sine as a per-segment pseudo-random value in
            // [0, 1). It stays fixed until beatStep or the fixture changes, then the raised cosine
            // smooths it to 0–1.
            double noise = Math.Sin((segment + 1) * 127.1 + (beatStep + fixture) * 311.7) * 43758.5453;
            double x = noise - Math.Floor(noise);
            return .5 - .5 * Math.Cos(x * 2 * Math.PI);
        }

        /// <summary>
        /// Reports all-zero bands while no audio input is running.
        /// </summary>
        double[] CurrentBands() => audioInput != null ? syncedBands : new double[5];
        double audioBeat, audioLastTick, audioRate;
        int audioSerial;
        TextBlock? audioStatus;
        ProgressBar? audioMeter;
        readonly ProgressBar?[] bandMeters = new ProgressBar?[5];
        double audioOffsetMs;
        double lastSyncedBeat;
        /// <summary>
        /// Snapshots of beat, bands and onsets with their clock time, trimmed to roughly the last
        /// second, so that a positive offset can look back in time.
        /// </summary>
        readonly Queue<(double Time, double Beat, double[] Bands, double[] Onsets)> audioHistory = new();
        double[]? syncedBands, syncedOnsets;
        int audioDevice;
        /// <summary>
        /// Builds the audio sync page. A failure while listing devices is shown as text instead of
        /// stopping the page from being built.
        /// </summary>
        void AudioControls()
        {
            H("TIME CODE AUDIO / sincronização musical"); Page.Children.Add(T("", 14));
            ComboBox devices = new() { MinWidth = 260 };
            var controls = Row();
            controls.Children.Add(devices);
            try { RefreshAudioInputs(devices); }
            catch (Exception ex) { Page.Children.Add(T(ex.Message, 14)); }
            controls.Children.Add(B("ATUALIZAR ENTRADAS", () => RefreshAudioInputs(devices)));
            controls.Children.Add(B("ATIVAR TIME CODE", () => StartAudioTimecode(devices), "#198754"));
            controls.Children.Add(B("DESATIVAR TIME CODE", StopAudioTimecode, "#B02A37"));
            audioStatus = T("", 14); Page.Children.Add(audioStatus);
            audioMeter = new() { Minimum = 0, Maximum = 1, Height = 12, Margin = new Thickness(4) }; Page.Children.Add(audioMeter);
            string[] names = { "Sub 20–60 Hz", "Grave 60–250 Hz", "Médio 250–2000 Hz", "Médio-agudo 2–6 kHz", "Agudo 6–20 kHz" };
            for (int b = 0; b < 5; b++) { Page.Children.Add(T(names[b], 14)); Page.Children.Add(bandMeters[b] = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10, Margin = new Thickness(4) }); }
            AutoSlider(Page, "Compensação de áudio (ms): negativo adianta BPM / positivo atrasa", -500, 500, audioOffsetMs, v => audioOffsetMs = v);
            Page.Children.Add(B("ZERAR COMPENSAÇÃO", () => audioOffsetMs = 0));
            Page.Children.Add(T("", 14));
            AutoSlider(Page, "Influência das bandas (%)", 0, 100, audioBandAmount, v => audioBandAmount = v);
            UpdateAudioStatus();
        }
        /// <summary>
        /// The field is cleared before disposal so later reads see no input. The status is
        /// refreshed even if Dispose throws.
        /// </summary>
        void StopAudioTimecode()
        {
            var input = audioInput;
            audioInput = null;
            try { input?.Dispose(); }
            finally { UpdateAudioStatus(); }
        }
        void RefreshAudioInputs(ComboBox devices)
        {
            devices.Items.Clear();
            for (var i = 0; i < NAudio.Wave.WaveInEvent.DeviceCount; i++)
                devices.Items.Add($"{i} | {NAudio.Wave.WaveInEvent.GetCapabilities(i).ProductName}");
            // Reselects the last used device, clamped to the current count, or clears the
            // selection when no device is present.
            devices.SelectedIndex = devices.Items.Count == 0 ? -1 : Math.Clamp(audioDevice, 0, devices.Items.Count - 1);
        }
        // Started as BeginAudioRec starts its input; the device error reaches the button's message.
        void StartAudioTimecode(ComboBox devices)
        {
            if (devices.SelectedIndex < 0) throw new Exception("Selecione uma entrada.");
            audioDevice = devices.SelectedIndex;
            // Any running input is stopped first. If the new input fails to start it is disposed
            // and the error rethrown, so the field never holds a half-started input.
            StopAudioTimecode();
            var input = new AudioBeatInput();
            try { input.Start(audioDevice); }
            catch { input.Dispose(); throw; }
            // The beat rate starts from the manual BPM, and the serial is reset so the first
            // estimate from the new input counts as new.
            audioInput = input; audioRate = autoBpm; audioSerial = 0;
            ResetAudioPhase(); UpdateAudioStatus();
        }
        // Zeroes every channel but pan/tilt and move speed: the lights go dark, the heads stay where they are.
        void ClearLightOutput()
        {
            foreach (var f in show.Fixtures)
                for (int i = 0; i < f.Roles.Length; i++)
                    if (f.Roles[i] is not ("pan" or "panFine" or "tilt" or "tiltFine" or "moveSpeed")) show.Frame[f.Address - 1 + i] = 0;
        }
        /// <summary>
        /// Restarts the beat count at 0 and moves the tick reference to now, so the next delta does
        /// not span the time spent stopped.
        /// </summary>
        void ResetAudioPhase()
        {
            audioBeat = 0; audioHistory.Clear(); lastSyncedBeat = 0;
            syncedBands = new double[5]; syncedOnsets = new double[5];
            audioLastTick = clock.Elapsed.TotalSeconds;
        }
        /// <summary>
        /// Returns the current beat position. Without input it returns the manual value. With input
        /// it advances the beat by the elapsed time at a rate that slides toward the BPM estimate,
        /// and snaps it toward a whole beat whenever the input reports a new serial.
        /// </summary>
        double AudioAutoBeat(double manual)
        {
            if (audioInput == null) return manual;

            var (rms, bpm, confidence, serial, running, status) = audioInput.Read();
            double now = clock.Elapsed.TotalSeconds;
            // A single step is capped at 0.2 s, so a stalled UI thread cannot make the beat jump.
            double delta = Math.Clamp(now - audioLastTick, 0, .2);
            audioLastTick = now;
            // When the input is stopped or its confidence value is above 2.5, the beat freezes at
            // the last synced value and the bands fall to zero.
            if (!running || confidence > 2.5)
            {
                syncedBands = new double[5]; syncedOnsets = new double[5];
                return lastSyncedBeat;
            }
            if (bpm > 0)
                audioRate += Math.Clamp(bpm - audioRate, -delta * 20, delta * 20);

            audioBeat += delta * audioRate / 60;
            if (serial != audioSerial)
            {
                audioSerial = serial;
                // A new serial pulls the beat toward the nearest whole beat by at most .15.
                // Example: 7.9 becomes 8.0, and 7.6 becomes 7.75.
                double error = Math.Round(audioBeat) - audioBeat;
                audioBeat = Math.Max(0, audioBeat + Math.Clamp(error, -.15, .15));
            }
            double[] bins = audioInput.Bands();
            double[] onsets = audioInput.Onsets();
            audioHistory.Enqueue((now, audioBeat, bins, onsets));
            // At least one entry is always kept, so Peek below never runs on an empty queue.
            while (audioHistory.Count > 1 && audioHistory.Peek().Time < now - 1)
                audioHistory.Dequeue();

            if (audioOffsetMs > 0)
            {
                // A positive offset delays the output: it takes the last snapshot taken at or
                // before now minus the offset, or the oldest one if none is that old.
                double target = now - audioOffsetMs / 1000.0;
                var nearest = audioHistory.Peek();
                foreach (var item in audioHistory)
                {
                    if (item.Time > target) break;
                    nearest = item;
                }
                syncedBands = nearest.Bands;
                syncedOnsets = nearest.Onsets;
                return lastSyncedBeat = Math.Max(0, nearest.Beat);
            }
            syncedBands = bins;
            syncedOnsets = onsets;
            // A zero or negative offset extrapolates forward instead. Example: -100 ms at 120 BPM
            // adds 0.2 beat.
            return lastSyncedBeat = Math.Max(0, audioBeat - audioOffsetMs / 1000.0 * audioRate / 60.0);
        }
        void UpdateAudioStatus()
        {
            // Runs only while the automatic page is showing and its controls exist.
            if (page != "AUTOMÁTICO" || audioStatus == null) return;
            var spectrum = audioInput?.Bands() ?? new double[5];
            for (int i = 0; i < 5; i++)
                if (bandMeters[i] != null) bandMeters[i].Value = spectrum[i];
            if (audioInput == null)
            {
                audioStatus.Text = "TIME CODE OFF • BPM manual";
                if (audioMeter != null) audioMeter.Value = 0;
                return;
            }

            var (rms, bpm, confidence, _, ok, status) = audioInput.Read();
            // The level is scaled by 4, so an RMS of .25 or more fills the meter.
            if (audioMeter != null) audioMeter.Value = Math.Clamp(rms * 4, 0, 1);
            audioStatus.Text = !ok ? "TIME CODE • " + status + " • desative e reconecte"
                : (confidence > 2.5 ? "TIME CODE ON • aguardando batidas" : "TIME CODE ON • " + (bpm > 0 ? $"{bpm:0} BPM estimado" : "analisando BPM") + " • " + (auto ? "AUTO ativo" : "AUTO parado"));
        }
        /// <summary>
        /// Clamps a band to 0–1 and treats a null or short array as 0.
        /// </summary>
        static double Band(double[]? bands, int index) => bands != null && bands.Length > index ? Math.Clamp(bands[index], 0, 1) : 0;

        /// <summary>
        /// Checks are ordered, so the first match wins: moving heads 0, strobes 1, colour or PAR
        /// fixtures 2, everything else 3. A 39-channel bar has strobe roles and therefore counts as
        /// 1 even though it has colour channels.
        /// </summary>
        static int AutoKind(Fixture f)
        {
            if (IsTrack(f, "Moving")) return 0;
            if (IsTrack(f, "Strobo") || f.Roles.Contains("strobeRGB") || f.Roles.Contains("strobeWhite")) return 1;
            if (f.Profile.Contains("PAR", StringComparison.OrdinalIgnoreCase) || f.Group.Equals("PAR LED", StringComparison.OrdinalIgnoreCase)
                || f.Roles.Any(r => r is "red" or "green" or "blue" or "white" or "amber" or "uv"))
                return 2;
            return 3;
        }
        /// <summary>
        /// &amp;&amp; binds before ||, so the "PAR LED" bank takes every kind-2 fixture in addition
        /// to normal group matches.
        /// </summary>
        bool AutoGroupMatch(Fixture f, AutoBank bank) => bank.Group == "PAR LED" && AutoKind(f) == 2 || MatchesGroup(f, bank.Group);
        /// <summary>
        /// Playback and manual effects are stopped first. The audio phase is reset so the automatic
        /// beat starts from 0.
        /// </summary>
        void StartAuto()
        {
            playing = false; playback.Stop();
            motion = "Parado"; effect = "Nenhum";
            autoClock.Restart();
            ResetAudioPhase();
            auto = true;
            UpdateAutoState();
        }
        void StopAuto()
        {
            bool wasAuto = auto;
            auto = false;
            autoClock.Stop();
            motion = "Parado"; effect = "Nenhum";
            // Only a real switch out of auto copies the last output pan/tilt and speed values into
            // the manual frame before blacking out, so the heads hold their position.
            if (wasAuto)
            {
                foreach (var f in show.Fixtures)
                    for (int i = 0; i < f.Roles.Length; i++)
                        if (new[] { "pan", "panFine", "tilt", "tiltFine", "moveSpeed" }.Contains(f.Roles[i]))
                            show.Frame[f.Address - 1 + i] = output[f.Address - 1 + i];
                ClearLightOutput();
                deckFadeFrom = null;
            }
            UpdateAutoState();
            // Ticks once after a real switch so the cleared frame is sent right away.
            if (wasAuto) Tick();
        }
        void UpdateAutoState()
        {
            if (page == "AUTOMÁTICO" && autoState != null)
                autoState.Text = auto ? $"● LIZ LUZ ATIVA  |  {autoBpm:0} BPM  |  {autoPreset}  |  {autoPalette}  |  {autoClock.Elapsed:mm\\:ss}" : "○ MODO MANUAL • automático parado";
        }


        Dictionary<string, string[]> detectedProfiles = new();

        string timelineTargetGroup = "Todos";
        /// <summary>
        /// show.Frame holds the programmed values, and output is a separate universe-sized buffer.
        /// StopAuto reads head positions back from output.
        /// </summary>
        Show show = new(); byte[] output = new byte[DmxUsb.UniverseSize];
        string group = "Todos", motion = "Parado", page = "ILUMINAÇÃO", effect = "Nenhum";
        bool usbSearchRunning;
        HashSet<Guid>? liveSelection = new();
        double zoom = 1, cursor;
        bool black, auto, playing, snap = true, loop;
        double timelineLength = 60, cycle = 4, amplitude = 100, phase;
        Fixture? patchClipboard;
        Guid? patchSelection;
        Cue? selectedCue;
        Clip? selectedClip;
        StackPanel inspector = new();
        Stopwatch clock = Stopwatch.StartNew(), playback = new();
        byte[] initial = new byte[DmxUsb.UniverseSize];
        /// <summary>
        /// A 50 ms interval gives 20 ticks per second.
        /// </summary>
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        DmxUsb usb = new(); TextBlock? timeLabel; Canvas? timeline; Line? head; string? savedPref, prefPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraRen", "usb-preference.txt");
        double trackWidth = 1120;
        static readonly string[] LightEffects = { "Blackout", "White", "Pulse", "Chase", "Strobo", "Blinder", "Golden", "Rainbow" };
        static readonly string[] FastMotionEffects = { "Câmera 360°", "Rota Strobo", "Pisca Strobo", "Acelerador", "360 Twist", "Infinite Atmospheric" };
        static readonly string[] MotionEffects = { "Spot Bounce", "Figure 8", "Stage Sweep", "Arc Pendulum", "Searchlight", "Depth Spiral", "360 Twist", "Infinite Atmospheric", "Câmera 360°", "Rota Strobo", "Pisca Strobo", "Acelerador" };
        double timelineScrollX, timelineScrollY;
        ScrollViewer? trackScroll;
        double playOffset;
        string? timelineFilter;
        readonly HashSet<Guid> insertTargets = new();
        /// <summary>
        /// Bounds for timelineSpeed, which starts at normal speed 1.
        /// </summary>
        const double MinTimelineSpeed = .25, MaxTimelineSpeed = 10;
        double timelineSpeed = 1;
        string? lastInsertKind, lastInsertEffect;
        readonly List<TimelineUndoState> timelineUndo = new(), timelineRedo = new();
        Button? timelineUndoButton, timelineRedoButton;
        const int TimelineHistoryLimit = 60;
        Action<Clip, double, double, bool>? trackTransfer;
        const string TrackDragFormat = "EVVALOR.Timeline.Clip";
        readonly HashSet<object> multiBlocks = new();
        readonly Dictionary<object, Border> blockViews = new();
        readonly List<object> multiClipboard = new();
        object? selectionAnchor;
        readonly HashSet<Action<byte[]>> nativeViews = new();
        Window? nativeWindow;
        PixelPattern? pixelLive;
        double pixelStarted;
        TcpListener? remoteListener;
        CancellationTokenSource? remoteCancel;
        string remoteKey = "";
        bool sceneTabActive;
        SceneMarker? activeScene, chosenScene;
        Guid? stageSelected;
        bool sequentialInsert;
        /// <summary>
        /// A single static client is shared by every window instance, and each request is given up
        /// after 12 seconds.
        /// </summary>
        static readonly HttpClient updateHttp = new() { Timeout = TimeSpan.FromSeconds(12) };
        bool updateBusy;
        Action? captureStageView;
        Guid[]? liveMotionIds;
        double? rangeStart, rangeEnd;
        bool colorTabActive;
        readonly HashSet<Guid> colorTargets = new();
        int colorR = 255, colorG = 255, colorB = 255, colorW, colorDim, colorWheel;
        bool colorUseDim, colorUseWheel;
        double colorFade;
        readonly Stopwatch deckFadeClock = new();
        byte[]? deckFadeFrom;
        double deckFadeSeconds;
        readonly Stopwatch recClock = new();
        double recNext, recEnergy, recLastEnergy, recDropUntil;
        bool audioRec;
        string recStyle = "Misturado";
        TextBlock? recLabel;
        int recDevice;
    }
}
