/*
 * Builds and sends one DMX universe per Tick call. During timeline playback the frame starts from
 * the initial frame and is blended through every cue reached, with FadeFrame doing each blend, and
 * then clips are layered on top. When nothing is playing, auto mode, motion shapes or the
 * selected-fixture effects are drawn over the stored frame instead. Pixel FX and the deck fade are
 * added last, and the result is kept as output. A copy is blanked if blackout is on and is then
 * published, previewed and recorded. The same partial class also saves and loads validated shows,
 * opens the pan/tilt pad dialog, holds the motion shape math and keeps timeline multi-selection
 * consistent.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
namespace WelraRen;

public partial class MainWindow
{
    void Tick()
    {
        UpdateAudioStatus();
        // t is wall-clock seconds and drives the live effects. When not playing, the frame starts
        // as a copy of show.Frame, so effects never write into the stored look.
        var t = clock.Elapsed.TotalSeconds; var next = (byte[])show.Frame.Clone();
        if (playing)
        {
            var pos = TimelinePosition();
            var cs = show.Cues.OrderBy(c => c.Start).ToList();
            double sceneStart = activeScene?.Start ?? 0, sceneEnd = activeScene?.End ?? ShowEnd();
            // Wraps a position that ran past the scene end back into the scene. It then rebases
            // playOffset and restarts the playback clock so later ticks continue from the wrapped
            // point. Example: scene 10–20 and pos 23 give pos 13.
            if (playing && sceneEnd > sceneStart && pos >= sceneEnd && loop)
            { pos = sceneStart + ((pos - sceneStart) % (sceneEnd - sceneStart)); playOffset = pos; playback.Restart(); }
            // With an active scene the position is held just below its end, so cues starting
            // exactly at the end are not applied.
            pos = Math.Min(pos, activeScene == null ? sceneEnd : Math.Max(sceneStart, sceneEnd - .000001));
            next = (byte[])initial.Clone();
            // Starts from the last cue whose fade has fully finished, because k = 1 makes
            // FadeFrame overwrite every fixture channel. Earlier cues cannot show through it.
            // Example: cue A at 0 with fade 2 and cue B at 5 with fade 4, at pos 7: start is A, A
            // gets k = 1 and B gets k = 0.5.
            int start = cs.FindLastIndex(c => c.Start <= pos && c.Start + c.Fade <= pos); if (start < 0) start = 0;
            foreach (var c in cs.Skip(start))
            {
                // Cues are sorted by start, so the first one not yet reached ends the loop.
                if (pos < c.Start) break;
                var k = c.Fade <= 0 ? 1 : Math.Clamp((pos - c.Start) / c.Fade, 0, 1);
                FadeFrame(next, c.Frame, k);
            }
            ApplyClips(next, pos);
            // Reads the live position again rather than pos. The stopped frame becomes show.Frame,
            // so the stage holds the last look after playback ends.
            if (playing && TimelinePosition() >= sceneEnd)
            { playing = false; playback.Stop(); show.Frame = (byte[])next.Clone(); activeScene = null; pos = sceneEnd; }
            cursor = pos;
            if (timeLabel != null) timeLabel.Text = TimeSpan.FromSeconds(pos).ToString(@"mm\:ss\.f");
            // The playhead is clamped to the track width so a position past timelineLength stays
            // on the canvas.
            if (head != null) head.X1 = head.X2 = Math.Min(trackWidth, trackWidth * pos / timelineLength);
        }
        if (auto) RenderAuto(next);
        else if (!playing)
        {
            int i = 0;
            // q is the motion phase in radians. One cycle lasts `cycle` seconds, and each further
            // target is offset by `phase` degrees. Example: cycle 8, t = 2 and phase 90 give q =
            // π/2 for the first target and π for the second.
            if (motion != "Parado") { foreach (var f in MotionTargets()) { var q = t * 2 * Math.PI / cycle + i * phase * Math.PI / 180; RenderMotion(next, f, motion, q, i++, amplitude); } }
            int j = 0;
            foreach (var f in Selected())
            {
                // j is 1-based, so with Chase the fourth, eighth and later fixtures light first.
                j++;
                // (int)(t*4) changes every 0.25 s, so Strobo is on for 0.25 s and off for 0.25 s.
                if (effect == "Strobo") Intensity(next, f, ((int)(t * 4) % 2 == 0) ? 255 : 0);
                // Pulse swings between 0 and 254, with a period of 2π/6 ≈ 1.05 s.
                if (effect == "Pulse") Intensity(next, f, (int)(127 + 127 * Math.Sin(t * 6)));
                // Chase lights one fixture in four, and the lit one moves one place every 0.25 s.
                if (effect == "Chase") Intensity(next, f, ((((int)(t * 4)) + j) % 4 == 0) ? 255 : 0);
                if (effect == "Blinder") { Color(next, f, 255, 255, 255, 255); Set(next, f, "dimmer", 255); }
            }
        }
        if (pixelLive != null)
        {
            // A running pixel effect is dropped as soon as auto, playback, audio recording or
            // leaving the PIXEL FX page takes over. It does not come back afterwards.
            if (auto || playing || audioRec || page != "PIXEL FX") pixelLive = null;
            else ApplyPixel(next, pixelLive, t - pixelStarted);
        }
        ApplyDeckFade(next); output = next; GlobalPlayButton.Content = playing ? "■ STOP" : "▶ PLAY";
        // Blackout zeroes only this copy, so output keeps the real look and it reappears when
        // blackout is turned off.
        var toSend = (byte[])next.Clone();
        if (black) Array.Clear(toSend);
        usb.Publish(toSend);
        UpdateNativePreview(toSend);
        RecordAudioFrame(toSend);
        Status.Text = $"{usb.Status} | {show.Fixtures.Count} aparelhos | {group} ({Selected().Count()} sel.) | {motion} | {effect} | AUTO {(auto ? "ON" : "OFF")} | LOOP {(loop ? "ON" : "OFF")}";
    }
    /// <summary>
    /// Blends frame toward target by k (0..1), in place, for every patched fixture. The precise set
    /// records offsets already written, so no channel is blended twice. This also covers a channel
    /// shared by overlapping fixtures, which only the first of them blends.
    /// </summary>
    void FadeFrame(byte[] frame, byte[] target, double k)
    {
        var precise = new HashSet<int>();
        foreach (var f in show.Fixtures)
        {
            foreach (var pair in new[] { ("pan", "panFine"), ("tilt", "tiltFine") })
            {
                // Coarse and fine pan/tilt are treated as one 16-bit value so both bytes move
                // together. Example: 0x10/0x80 (4224) toward 0x20/0x00 (8192) at k = 0.5 gives
                // 6208, sent as 0x18/0x40.
                var a = Array.IndexOf(f.Roles, pair.Item1); var b = Array.IndexOf(f.Roles, pair.Item2);
                // Role indexes become 0-based universe offsets because Address is 1-based.
                if (a < 0 || b < 0) continue; a += f.Address - 1; b += f.Address - 1;
                int before = frame[a] * 256 + frame[b], target16 = target[a] * 256 + target[b];
                int v = (int)Math.Round(before + (target16 - before) * k); frame[a] = (byte)(v >> 8); frame[b] = (byte)(v & 255); precise.Add(a); precise.Add(b);
            }
            for (int i = 0; i < f.Roles.Length; i++)
            {
                var offset = f.Address - 1 + i; if (precise.Contains(offset)) continue;
                bool mix = (f.Roles[i]) is "red" or "green" or "blue" or "white" or "ringDimmer" or "pan" or "tilt" or "dimmer";
                // Listed intensity, colour and position roles fade linearly. Any other role, such
                // as a gobo or mode channel, keeps its old value until k reaches 1 and then jumps
                // to the target.
                frame[offset] = mix ? (byte)Math.Round(frame[offset] + (target[offset] - frame[offset]) * k) : (k >= 1 ? target[offset] : frame[offset]); precise.Add(offset);
            }
        }
    }
    /// <summary>
    /// Sets blackout so later ticks send zeros, and sends one zero universe at once without waiting
    /// for the next tick.
    /// </summary>
    internal void EndTrialOutput()
    {
        StopRemote();
        black = true;
        usb.Publish(new byte[DmxUsb.UniverseSize]);
    }
    void BlackClick(object s, RoutedEventArgs e) { black = !black; BlackButton.Content = black ? "BLACKOUT ATIVO" : "BLACKOUT"; BlackButton.Background = new SolidColorBrush(ColorFrom(black ? "#EF334D" : "#B02A37")); }
    void GlobalPlayClick(object s, RoutedEventArgs e) { if (playing) { playing = false; playback.Stop(); } else StartTimeline(); }
    void SaveClick(object s, RoutedEventArgs e)
    {
        // Runs the pending stage-view capture callback, if one is set, before the show is
        // serialized. An active audio recording is finished first.
        captureStageView?.Invoke();
        if (audioRec) FinishAudioRec(true);
        var d = new SaveFileDialog { Filter = "Show JSON|*.json" };
        if (d.ShowDialog() == true) try { File.WriteAllText(d.FileName, JsonSerializer.Serialize(show)); } catch (Exception ex) { MessageBox.Show(ex.Message); }
    }
    /// <summary>
    /// Checks fixtures, clips, pixel effects, cues, markers and extra timelines before replacing
    /// the show, and any failure leaves the current show in place. Playback, auto, motion and
    /// effect are reset partway through, before the marker and extra-timeline checks, so that reset
    /// holds even if those checks throw. Markers must end within 86,400 s. On success, scene, deck
    /// fade, preview, undo history and live selection are cleared, and the current page is rebuilt.
    /// </summary>
    void LoadClick(object s, RoutedEventArgs e) { if (audioRec) FinishAudioRec(true); var d = new OpenFileDialog { Filter = "Show JSON|*.json" }; if (d.ShowDialog() == true) try { var opened = JsonSerializer.Deserialize<Show>(File.ReadAllText(d.FileName)) ?? throw new Exception("Show inválido"); FixtureLibrary.Migrate(opened.Fixtures); foreach (var c in opened.Clips) c.Group = FixtureLibrary.NormalizeGroup(c.Group); Validate(opened.Fixtures); if (opened.Clips.Any(c => !(c.Colors != null && c.Colors.All(p => p != null && p.Valid()) && c.Attributes != null && c.Attributes.All(a => a.Value >= 0 && a.Value <= 255 && a.Key != "reset" && a.Key != "panFine" && a.Key != "tiltFine") && double.IsFinite(c.SourceOffset) && c.SourceOffset >= 0 && double.IsFinite(c.PhaseOffset) && double.IsFinite(c.FadeIn) && double.IsFinite(c.FadeOut) && c.FadeIn >= 0 && c.FadeOut >= 0 && double.IsFinite(c.Start) && double.IsFinite(c.Duration) && double.IsFinite(c.Cycle) && double.IsFinite(c.Amplitude) && double.IsFinite(c.Phase) && c.Start >= 0 && c.Duration > 0 && c.Cycle > 0 && c.Amplitude >= 0 && c.Amplitude <= 100))) throw new Exception("Clip inválido"); if (opened.Clips.Any(c => c.Pixel != null && !c.Pixel.Valid())) throw new Exception("Pixel FX inválido"); if (opened.Frame.Length != DmxUsb.UniverseSize || opened.Cues.Any(c => c.Frame.Length != DmxUsb.UniverseSize || !double.IsFinite(c.Start) || !double.IsFinite(c.Fade) || !double.IsFinite(c.Hold) || c.Start < 0 || c.Fade < 0 || c.Hold < 0)) throw new Exception("CUE inválido"); playing = auto = false; motion = "Parado"; effect = "Nenhum"; if (opened.Markers == null || opened.Markers.Any(m => m == null || string.IsNullOrWhiteSpace(m.Name) || !double.IsFinite(m.Start) || !double.IsFinite(m.End) || m.Start < 0 || m.End <= m.Start || m.End > 86_400)) throw new Exception("Marcador inválido"); if (opened.OtherTimelines == null || opened.OtherTimelines.Any(d => d == null || string.IsNullOrWhiteSpace(d.Name) || d.Frame == null || d.Frame.Length != DmxUsb.UniverseSize || d.Cues == null || d.Clips == null || d.Markers == null || d.Cues.Any(c => c == null || c.Frame == null || c.Frame.Length != DmxUsb.UniverseSize || !double.IsFinite(c.Start) || !double.IsFinite(c.Fade) || !double.IsFinite(c.Hold) || c.Start < 0 || c.Fade < 0 || c.Hold < 0) || d.Clips.Any(c => !(c != null && (c.Pixel == null || c.Pixel.Valid()) && c.Colors != null && c.Attributes != null && double.IsFinite(c.Start) && double.IsFinite(c.Duration) && double.IsFinite(c.Cycle) && c.Start >= 0 && c.Duration > 0 && c.Cycle > 0)))) throw new Exception("Timeline adicional inválida"); activeScene = null; deckFadeFrom = null; CloseNativePreview(); captureStageView = null; show = opened; ClearTimelineHistory(); liveSelection = null; SaveStartupPatch(); Navigate(page); } catch (Exception ex) { MessageBox.Show(ex.Message); } }
    void OpenMovingPad(bool recording)
    {
        // Only fixtures with both pan and tilt roles are offered, listed in address order.
        var lights = show.Fixtures.Where(f => f.Roles.Contains("pan") && f.Roles.Contains("tilt")).OrderBy(f => f.Address).ToList(); if (lights.Count == 0) { MessageBox.Show("Cadastre um Moving com PAN e TILT no Patch."); return; }
        var dialog = new Window { Owner = this, Title = "PAD XY • PAN / TILT", Width = 660, Height = 660, MinWidth = 540, MinHeight = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(ColorFrom("#212529")), Foreground = Brushes.White };
        var root = new StackPanel { Margin = new Thickness(12) };
        dialog.Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(T("", 18)); root.Children.Add(T("", 14)); var list = new ListBox { ItemsSource = lights, SelectionMode = SelectionMode.Multiple, Height = 105 }; root.Children.Add(list);
        // In recording mode the list is preselected from the insert targets, otherwise from the
        // current selection.
        var initial = recording ? insertTargets : Selected().Select(f => f.Id).ToHashSet();
        foreach (var light in lights) if (initial.Contains(light.Id)) list.SelectedItems.Add(light);
        // The pad's state and handlers live in PanTiltPad; PadRecorder writes its clips.
        var p = new PanTiltPad { owner = this, list = list, dialog = dialog, recording = recording, x = .5, y = .5 };
        var targetButtons = new WrapPanel(); root.Children.Add(targetButtons);
        targetButtons.Children.Add(B("TODOS", () => { p.SelectAll(); list.Focus(); })); targetButtons.Children.Add(B("NENHUM", p.SelectNone));
        var label = T("", 15); root.Children.Add(label); var status = T("", 14); root.Children.Add(status);
        var pad = new Canvas { Width = 300, Height = 220, Background = new SolidColorBrush(ColorFrom("#111820")), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, ClipToBounds = true }; root.Children.Add(pad);
        // Draws 11 vertical and 11 horizontal grid lines, 30 px and 22 px apart, across the
        // 300×220 pad. Index 5 is the centre line and is drawn lighter. The lines ignore hit
        // testing so mouse events reach the pad.
        for (int i = 0; i <= 10; i++) { var gx = i * 30; var gy = i * 22; pad.Children.Add(new Line { X1 = gx, X2 = gx, Y1 = 0, Y2 = 220, Stroke = i == 5 ? Brushes.SlateGray : Brushes.DarkSlateGray, StrokeThickness = 1, IsHitTestVisible = false }); pad.Children.Add(new Line { X1 = 0, X2 = 300, Y1 = gy, Y2 = gy, Stroke = i == 5 ? Brushes.SlateGray : Brushes.DarkSlateGray, StrokeThickness = 1, IsHitTestVisible = false }); }
        var dot = new Ellipse { Width = 16, Height = 16, Fill = Brushes.DeepSkyBlue, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false }; pad.Children.Add(dot);
        // The button starts with an empty action, and its real handler is attached to Click once
        // the pad object holds its controls.
        var lockButton = B("TRAVAR PAD (F8)", () => { });
        p.dot = dot; p.label = label; p.status = status; p.pad = pad; p.lockButton = lockButton;
        lockButton.Click += p.OnLockClick;
        pad.Cursor = System.Windows.Input.Cursors.Cross;
        pad.PreviewMouseRightButtonDown += p.OnPadToggleLock;
        pad.MouseMove += p.OnPadMouseMove;
        pad.MouseLeftButtonDown += p.OnPadMouseDown;
        pad.PreviewMouseWheel += p.OnPadWheel;
        p.UpdateDot();
        var padButtons = new WrapPanel(); root.Children.Add(padButtons);
        padButtons.Children.Add(lockButton);
        padButtons.Children.Add(B("CENTRO", p.Center));
        padButtons.Children.Add(B("TILT 0%", p.TiltMin));
        padButtons.Children.Add(B("TILT 100%", p.TiltMax));
        padButtons.Children.Add(B("PAN 0%", p.PanMin));
        padButtons.Children.Add(B("PAN 100%", p.PanMax));
        Action? record = null;
        if (recording)
        {
            var d = Box("5", 80);
            var row = new WrapPanel(); root.Children.Add(row);
            row.Children.Add(T($"Cursor: {cursor:0.00}s • Duração (s)", 14)); row.Children.Add(d);
            // The recorder reads the duration box when it records. The box defaults to 5 s.
            record = new PadRecorder { duration = d, pad = p }.Record;
            row.Children.Add(B("GRAVAR POSIÇÃO (F9)", record, "#198754")); root.Children.Add(T("", 14));
        }
        // record stays null outside recording mode.
        p.record = record;
        dialog.PreviewKeyDown += p.OnKeyDown;
        dialog.Closed += p.OnClosed;
        root.Children.Add(B("FECHAR", p.Close)); dialog.ShowDialog();
    }
    static bool IsFastMotion(string name) => Array.IndexOf(FastMotionEffects, name) >= 0;
    /// <summary>
    /// Fast motions default to a 3 s cycle at 45% amplitude, and all other motions to 8 s at 70%.
    /// </summary>
    static double DefaultMotionCycle(string name) => IsFastMotion(name) ? 3 : 8;
    static double DefaultMotionAmplitude(string name) => IsFastMotion(name) ? 45 : 70;

    /// <summary>Pan/tilt offset from center for each named shape, before amplitude scaling.
    /// q = animation phase, index = the fixture's position (odd fixtures mirror some shapes).</summary>
    static (double X, double Y) MotionPoint(string name, double q, int index)
    {
        double s = Math.Sin(q), c = Math.Cos(q), mirror = index % 2 == 0 ? 1 : -1;
        // asin(sin q) scaled by 2/π is a triangle wave in −1..1 with the same period as sin. It
        // gives the linear sweeps used by the sweep, zig-zag and diamond shapes.
        double triS = 2 / Math.PI * Math.Asin(s), triC = 2 / Math.PI * Math.Asin(c);
        return name switch
        {
            "Órbita suspensa" => (.88 * s, c),
            "Onda suspensa" => (s, .92 * Math.Sin(q + Math.PI / 3)),
            "Diagonal suave" => (.85 * s, mirror * .95 * Math.Sin(q + Math.PI / 5)),
            "Figura 8 ampla" => (.9 * s, Math.Sin(2 * q + Math.PI / 4)),
            "Ambiente completo" => (s, Math.Sin(2 * q + Math.PI / 4)),
            "Frente / trás" => (mirror * .65 * s, triS),
            "Varredura ampla" => (triS, Math.Sin(3 * q)),
            "Figura 8" => (s, Math.Sin(2 * q)),
            "Onda" => (s, .45 * c),
            "Varredura" => (s, 0),
            "Leque" => (s, .65 * Math.Sin(q + (index + 1) * .5)),
            "Elipse" => (s, .55 * c),
            "Pan rápido" => (s, 0),
            "Tilt rápido" => (0, s),
            "Zigue-zague" => (triS, .65 * Math.Sin(3 * q)),
            "Cruz alternada" => (s * Math.Pow(c, 2), c * Math.Pow(s, 2)),
            "Espelho" => (mirror * s, .65 * c),
            "Borboleta" => (s * c, .85 * Math.Sin(2 * q + Math.PI / 4)),
            "Órbita dupla" => (.75 * Math.Sin(2 * q), .75 * Math.Cos(2 * q)),
            "Diamante" => (triS, triC),
            "Varrida diagonal" => (s, mirror * s),
            "Onda turbo" => (.85 * s, .45 * Math.Sin(2 * q + Math.PI / 2)),
            "Espiral" => (s * (.65 + .35 * Math.Cos(q / 2)), c * (.65 + .35 * Math.Cos(q / 2))),
            "Trevo" => (s * Math.Cos(2 * q), c * Math.Cos(2 * q)),
            _ => (s, c)
        };
    }
    void RenderMotion(byte[] frame, Fixture f, string name, double q, int index, double amp)
    {
        if (!f.Roles.Contains("pan")) return;
        var (nx, ny) = MotionPoint(name, q, index);
        if (f.MotionSpeedDmx is int ms) Set(frame, f, "moveSpeed", ms);
        // Amplitude is clamped to 0..100 and halved into a deviation around the centre 0.5, so
        // 100% covers the full axis. Example: amplitude 70 and nx = 1 give pan 0.85.
        double k = Math.Clamp(amp, 0, 100) / 200; Axis(frame, f, "pan", .5 + nx * k); Axis(frame, f, "tilt", .5 + ny * k);
    }

    static double BlockStart(object o) => o is Clip c ? c.Start : ((Cue)o).Start;
    /// <summary>
    /// A clip lasts its Duration and a cue lasts Fade plus Hold. Any object that is not a Clip is
    /// cast to Cue.
    /// </summary>
    static double BlockEnd(object o) => BlockStart(o) + (o is Clip c ? c.Duration : ((Cue)o).Fade + ((Cue)o).Hold);
    static void SetBlockStart(object o, double v) { if (o is Clip c) c.Start = v; else ((Cue)o).Start = v; }
    bool ExistsBlock(object o) => o is Clip c ? show.Clips.Contains(c) : o is Cue q && show.Cues.Contains(q);

    /// <summary>
    /// Clears blockViews, because the page redraw registers the views again. It then drops selected
    /// blocks that are no longer in the show. If the primary block is gone, all selection is
    /// cleared. If the primary block is outside the multi-selection, the multi-selection is reset
    /// to just the primary.
    /// </summary>
    void PrepareMultiSelection()
    {
        blockViews.Clear();
        multiBlocks.RemoveWhere(o => !ExistsBlock(o));
        var primary = selectedClip ?? (object?)selectedCue;
        if (primary == null || !ExistsBlock(primary)) { multiBlocks.Clear(); selectedClip = null; selectedCue = null; }
        else if (!multiBlocks.Contains(primary)) { multiBlocks.Clear(); multiBlocks.Add(primary); }
    }
    /// <summary>
    /// Exactly one of selectedClip and selectedCue is set, and the other becomes null.
    /// </summary>
    void Primary(object o) { selectedClip = o as Clip; selectedCue = o as Cue; }
}
