/*
 * Turns the show's timeline clips into DMX frame values and runs timeline playback, clip
 * splitting, the speed control and fixture icons. ApplyClips takes the clips that are active at a
 * position, selects fixtures by track, group and optional fixture id, and writes effect, motion,
 * pixel, attribute and nested color values into the frame. The playback position is playOffset
 * plus the elapsed playback time scaled by timelineSpeed. SetTimelineSpeed moves the elapsed time
 * into playOffset before it changes the rate, so the position does not jump. BuildMasterSpeed
 * connects a slider and preset buttons to SetTimelineSpeed.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WelraRen;

public partial class MainWindow : Window
{

    /// <summary>
    /// Returns the latest end time across cues (Start+Fade+Hold) and clips (Start+Duration).
    /// DefaultIfEmpty(0) makes an empty list count as 0 instead of throwing. For a cue at 2+1+3=6
    /// and a clip at 4+5=9, the result is 9.
    /// </summary>
    private double ShowEnd() => Math.Max(show.Cues.Select(c => c.Start + c.Fade + c.Hold).DefaultIfEmpty(0).Max(),
        show.Clips.Select(c => c.Start + c.Duration).DefaultIfEmpty(0).Max());
    /// <summary>
    /// Unknown track names match every fixture. A fixture with a pan role and an "Atomic" profile
    /// matches both Moving and Strobo.
    /// </summary>
    private static bool IsTrack(Fixture f, string track) => track switch
    {
        "Moving" => f.Roles.Contains("pan"),
        "Strobo" => f.Profile.Contains("Atomic", StringComparison.OrdinalIgnoreCase),
        "PAR LED" => !f.Roles.Contains("pan") && !f.Profile.Contains("Atomic", StringComparison.OrdinalIgnoreCase),
        _ => true
    };

    private void ApplyClips(byte[] frame, double pos)
    {
        // Clips are processed by ColorLayer and then Start, so higher layers write into the frame
        // after lower ones.
        foreach (var c in show.Clips.OrderBy(c => c.ColorLayer).ThenBy(c => c.Start))
        {
            // The active window is half-open: Start 2 with Duration 3 covers 2 <= pos < 5.
            if (pos < c.Start || pos >= c.Start + c.Duration) continue;
            // The time inside the clip includes SourceOffset, so the second half of a split clip
            // continues the same effect phase.
            double local = pos - c.Start + c.SourceOffset;
            // Pixel clips skip the per-fixture effects, attributes and nested colors.
            if (c.Pixel is not null) { ApplyPixel(frame, c.Pixel, local); continue; }
            if (c.ColorsBeforeEffect) ApplyNestedColors(frame, c, pos);
            int index = c.ChaseOffset;
            foreach (var f in show.Fixtures.Where(f => IsTrack(f, c.Track) && MatchesGroup(f, c.Group) && (!c.FixtureId.HasValue || f.Id == c.FixtureId.Value)))
            {
                // Each cycle adds 2π, each fixture adds Phase degrees, and PhaseOffset is added in
                // radians. With local 1, Cycle 2, Phase 90 and index 1, the phase is π+π/2.
                double phase = local * 2 * Math.PI / c.Cycle + index++ * c.Phase * Math.PI / 180 + c.PhaseOffset;
                int dimmer = 255;
                if (c.ColorsBeforeEffect && f.Roles.Contains("dimmer"))
                {
                    // The clip-relative fraction picks the last color part whose [From, To) range
                    // contains it. With pos 3, Start 2 and Duration 4, the fraction is 0.25.
                    var part = c.Colors.LastOrDefault(p => (pos - c.Start) / c.Duration >= p.From && (pos - c.Start) / c.Duration < p.To);
                    if (part is not null) dimmer = part.Dim;
                }
                // "Atributos" clips still advance index and still reach ApplyClipAttributes after
                // the loop.
                if (c.Name == "Atributos") continue;
                if (c.Track == "Moving" && MotionEffects.Contains(c.Name))
                {
                    // index was already incremented when phase was computed, so index - 1 is this
                    // fixture's position in the chase.
                    if (c.SmoothSample) RenderSampleMotion(frame, f, c, pos, index - 1);
                    else RenderMotion(frame, f, c.Name, phase, index - 1, c.Amplitude);
                    continue;
                }
                switch (c.Name)
                {
                    case "Blackout": Intensity(frame, f, 0); break;
                    case "White": Color(frame, f, 255, 255, 255, 255); Set(frame, f, "dimmer", 255); break;
                    case "Pulse": Intensity(frame, f, (int)(dimmer * (.5 + .5 * Math.Sin(phase)))); break;
                    // Each cycle has four steps, and a fixture is lit when the step plus its
                    // position is a multiple of 4. With local 0.5 and Cycle 2 the step is 1, so
                    // the fixture at position 3 is lit.
                    case "Chase": Intensity(frame, f, ((int)(local / c.Cycle * 4) + index - 1) % 4 == 0 ? dimmer : 0); break;
                    // The strobe is on during the half of each cycle where the sine is
                    // non-negative.
                    case "Strobo": Intensity(frame, f, Math.Sin(phase) >= 0 ? 255 : 0); break;
                    case "Blinder": Color(frame, f, 255, 255, 255, 255); Set(frame, f, "dimmer", 255); break;
                    case "Golden": Color(frame, f, 255, 170, 0, 0); Set(frame, f, "dimmer", 200); break;
                    // The offsets of about 120° and 240° keep the red, green and blue waves apart
                    // as the phase turns.
                    case "Rainbow": Color(frame, f, (int)(127 + 127 * Math.Sin(phase)), (int)(127 + 127 * Math.Sin(phase + 2.094)), (int)(127 + 127 * Math.Sin(phase + 4.188)), 0); Set(frame, f, "dimmer", 200); break;
                }
            }
            // Attributes are applied after the effects, so they replace effect values on the same
            // channels.
            ApplyClipAttributes(frame, c, pos);
            // Nested colors are applied either before the fixtures or after the attributes,
            // depending on ColorsBeforeEffect.
            if (!c.ColorsBeforeEffect) ApplyNestedColors(frame, c, pos);
        }
    }
    /// <summary>
    /// Builds a 42×32 icon for Moving, Strobo or PAR LED, with a generic box for any other kind.
    /// Rect and Dot add shapes to the shared canvas.
    /// </summary>
    private FrameworkElement FixtureIcon(string kind)
    {
        var canvas = new Canvas { Width = 42, Height = 32, Margin = new Thickness(3) };
        void Rect(double x, double y, double w, double h, Brush f)
        {
            var r = new Rectangle { Width = w, Height = h, Fill = f, RadiusX = 3, RadiusY = 3 };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            canvas.Children.Add(r);
        }
        void Dot(double x, double y, double s)
        {
            var r = new Ellipse { Width = s, Height = s, Fill = Brushes.LightCyan };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            canvas.Children.Add(r);
        }
        var brush = new SolidColorBrush(ColorFrom("#64748B"));
        if (kind == "Moving")
        {
            Rect(7, 25, 28, 5, brush); // base
            Rect(9, 10, 4, 17, brush); Rect(29, 10, 4, 17, brush); // suportes
            Rect(14, 3, 14, 20, brush); Dot(16, 4, 10); // barrete e cabeça
        }
        else if (kind == "Strobo")
        {
            Rect(2, 6, 38, 20, brush);
            for (int i = 0; i < 6; i++) { Dot(5 + i * 6, 9, 4); Dot(5 + i * 6, 18, 4); }
        }
        else if (kind == "PAR LED")
        {
            Rect(9, 2, 24, 26, brush);
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) Dot(12 + r * 6, 6 + c * 6, 4);
        }
        else
        {
            Rect(5, 5, 32, 23, brush); Rect(9, 9, 24, 3, Brushes.LightCyan); Rect(9, 16, 17, 3, Brushes.LightCyan);
        }
        return canvas;
    }
    /// <summary>
    /// Moving is checked before Strobo, so a fixture that matches both is shown as Moving.
    /// </summary>
    private string Kind(Fixture f) => IsTrack(f, "Moving") ? "Moving" : IsTrack(f, "Strobo") ? "Strobo" : "PAR LED";
    private bool IsMotion(Clip c) => c.Track == "Moving" && MotionEffects.Contains(c.Name);
    /// <summary>
    /// Attributes and Colors get new collections and Pixel is copied through Copy, so editing the
    /// copy's colors or attributes leaves the source clip unchanged.
    /// </summary>
    private Clip CopyClip(Clip c) => new()
    {
        Pixel = c.Pixel?.Copy(), SmoothSample = c.SmoothSample, Section = c.Section, ColorsBeforeEffect = c.ColorsBeforeEffect,
        Name = c.Name, Track = c.Track, Group = c.Group, Start = c.Start, Duration = c.Duration, Cycle = c.Cycle,
        Amplitude = c.Amplitude, Phase = c.Phase, FixtureId = c.FixtureId, Attributes = new(c.Attributes), FadeIn = c.FadeIn,
        FadeOut = c.FadeOut, SourceOffset = c.SourceOffset, PhaseOffset = c.PhaseOffset,
        ChaseOffset = c.ChaseOffset, DisplayColor = c.DisplayColor, ColorLayer = c.ColorLayer, Colors = c.Colors.Select(p => p.Copy()).ToList()
    };
    private void SplitClip()
    {
        if (multiBlocks.Count > 1) { MessageBox.Show("Selecione um único bloco para cortar."); return; }
        if (playing || selectedClip is not { } c || !show.Clips.Contains(c)) return;
        double offset = cursor - c.Start;
        // The cut must be at least 0.05 s inside each edge.
        if (offset < .05 || offset > c.Duration - .05) { MessageBox.Show("Posicione o cursor dentro do bloco."); return; }
        PushTimelineUndo("Cortar bloco");
        // For Start 10, Duration 4 and cursor 12, offset is 2, and the second clip gets Start 12,
        // Duration 2 and SourceOffset increased by 2.
        var second = CopyClip(c);
        // The second half's colors are sliced before c.Colors is replaced, because both slices
        // read c's original colors.
        second.Colors = SliceColors(c, offset/c.Duration, 1);
        c.Colors = SliceColors(c, 0, offset/c.Duration);
        // second.Duration uses c.Duration before it is shortened on the line below. The fades are
        // clamped so neither half keeps a fade longer than itself.
        second.Start = cursor; second.Duration = c.Duration - offset; second.SourceOffset += offset;
        second.FadeIn = 0; second.FadeOut = Math.Min(second.FadeOut, second.Duration);
        c.Duration = offset; c.FadeIn = Math.Min(c.FadeIn, offset); c.FadeOut = 0;
        // The new half is inserted right after the original and becomes the selected clip.
        show.Clips.Insert(show.Clips.IndexOf(c) + 1, second); selectedClip = second; Navigate(page);
    }
    private void StartTimeline()
    {
        // Does nothing while audio is recording, while already playing, or when the show has no
        // length.
        if (audioRec || playing || ShowEnd() <= 0) return;
        activeScene = null; auto = false; motion = "Parado"; effect = "Nenhum";
        // Stores a copy of the current frame before playback starts.
        initial = (byte[])show.Frame.Clone();
        // Starting at or past the end restarts playback from 0.
        playOffset = cursor >= ShowEnd() ? 0 : cursor;
        playing = true;
        playback.Restart();
    }

    /// <summary>
    /// With playOffset 5, 2 s elapsed and speed 1.5, the position is 8.
    /// </summary>
    private double TimelinePosition() => playOffset + playback.Elapsed.TotalSeconds * timelineSpeed;

    private void SetTimelineSpeed(double rate)
    {
        rate = Math.Clamp(rate, MinTimelineSpeed, MaxTimelineSpeed);
        if (playing)
        {
            // The current position becomes the new offset before the rate changes. At 8 s,
            // switching to 2× then advances 2 s per real second from 8.
            playOffset = TimelinePosition();
            playback.Restart();
        }
        timelineSpeed = rate;
    }

    private void BuildMasterSpeed(WrapPanel row)
    {
        var box = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
        box.Children.Add(T("MASTER SPEED", 12));
        var speedLabel = T($"{timelineSpeed:P0}", 15);
        speedLabel.Width = 76;
        speedLabel.Margin = new Thickness(6,0,0,0);
        var speedSlider = new Slider
        {
            Minimum = MinTimelineSpeed,
            Maximum = MaxTimelineSpeed,
            TickFrequency = .05,
            IsSnapToTickEnabled = true,
            Value = timelineSpeed,
            Width = 180,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "25% a 1000% (10x). Não altera os blocos nem a taxa USB DMX. Atenção: efeitos de strobo também aceleram."
        };
        box.Children.Add(speedSlider);
        box.Children.Add(speedLabel);
        // The label shows the clamped timelineSpeed, not the raw slider value.
        speedSlider.ValueChanged += (_, e) => { SetTimelineSpeed(e.NewValue); speedLabel.Text = $"{timelineSpeed:P0}"; };
        foreach (var preset in new[] { .5, 1, 2, 3, 4, 5, 7.5, MaxTimelineSpeed })
        {
            // Each button captures its own preset. The 100% preset gets the highlight color.
            double value = preset;
            box.Children.Add(B($"{value:P0}", () => speedSlider.Value = value, value == 1 ? "#0D6EFD" : null));
        }
        row.Children.Add(box);
    }
}
