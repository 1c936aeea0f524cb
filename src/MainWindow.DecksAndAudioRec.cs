/*
 * Part of the main window that handles decks, audio-timecode recording and per-cue channel
 * editing. Decks are timeline pages: the active one lives in show's own fields, and every other
 * one sits in OtherTimelines, with SwitchDeck trading them. Recording runs as a sequence.
 * OpenAudioRec collects the settings, and BeginAudioRec starts an AudioBeatInput on a fresh deck
 * and the autopilot. While recording, ApplyRecMusic shapes each output frame from the audio, and
 * RecordAudioFrame stores the frame that was sent as a cue. FinishAudioRec ends the recording when
 * asked, when the input stops or after 600 s.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Text.Json;
using NAudio.Wave;

namespace WelraRen;
public partial class MainWindow
{
    /// <summary>
    /// Adds a fixture picker to the inspector. It builds one 0–255 slider for each role channel of
    /// the chosen fixture, and the cue changes only when the save button is pressed.
    /// </summary>
    private void BuildCueChannels(Cue cue)
    {
        // With no inspector on the page, nothing is built.
        if (inspector is null) return;
        inspector.Children.Add(T("", 18));
        var list = new ComboBox
            {
                ItemsSource = show.Fixtures,
                MinWidth = 240,
                Margin = new Thickness(4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
        inspector.Children.Add(list);
        var panel = new WrapPanel();
        inspector.Children.Add(panel);
        // Each selection rebuilds the panel, and the save closure captures the fixture and sliders
        // that were built for it.
        list.SelectionChanged += (_, _) =>
        {
            panel.Children.Clear();
            if (list.SelectedItem is not Fixture fixture) return;
            var values = new List<Slider>();
            for (var i = 0; i < fixture.Roles.Length; i++)
            {
                // Address is 1-based and the frame is 0-based. A fixture at address 10 with three
                // roles edits Frame[9..11], labelled 010, 011 and 012.
                var channel = fixture.Address - 1 + i;
                var sp = new StackPanel { Width = 105, Margin = new Thickness(4) };
                var slider = new Slider
                    {
                        Minimum = 0,
                        Maximum = 255,
                        Value = cue.Frame[channel],
                        Height = 95,
                        Orientation = Orientation.Vertical,
                        TickFrequency = 1,
                        IsSnapToTickEnabled = true,
                    };
                var value = T($"{slider.Value:0}", 12);
                slider.ValueChanged += (_, e) => value.Text = $"{e.NewValue:0}";
                sp.Children.Add(T($"{channel + 1:000} {fixture.Roles[i]}", 11));
                sp.Children.Add(slider);
                sp.Children.Add(value);
                panel.Children.Add(sp);
                values.Add(slider);
            }
            panel.Children.Add(B("SALVAR CANAIS DO CUE", () =>
            {
                // Saving is ignored during playback. The undo entry is pushed before any write, so
                // a single undo restores all channels.
                if (playing) return;
                PushTimelineUndo("Editar canais do CUE");
                for (var i = 0; i < values.Count; i++)
                    cue.Frame[fixture.Address - 1 + i] = (byte)values[i].Value;
                Navigate(page);
            }, "#0D6EFD"));
        };
        // Setting the index raises SelectionChanged, so the first fixture's sliders appear at
        // once; with no fixtures the panel stays empty.
        if (show.Fixtures.Count > 0) list.SelectedIndex = 0;
    }

    private double InsertStart => rangeStart ?? cursor;

    /// <summary>
    /// Both ends are needed for a range length, with a floor of 0.05 s; otherwise new inserts are 8
    /// s long. A range from 2 to 2.01 gives 0.05.
    /// </summary>
    private double InsertDuration => rangeStart is double start && rangeEnd is double end
        ? Math.Max(0.05, end - start)
        : 8;

    /// <summary>
    /// scale is pixels per second of timeline. The shade sits at Z 10, under the playhead at 11,
    /// and ignores hit tests so clicks reach the canvas.
    /// </summary>
    private void InstallRangeSelection(Grid workspace, TextBox posBox, double height, WrapPanel toolbar)
    {
        var canvas = timeline!;
        var scale = trackWidth / timelineLength;
        var shade = new Rectangle
            {
                Height = height,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(55, 34, 211, 238)),
                Stroke = Brushes.Cyan,
                StrokeThickness = 1,
                IsHitTestVisible = false,
            };
        Panel.SetZIndex(shade, 10);
        canvas.Children.Add(shade);
        if (head is not null) Panel.SetZIndex(head, 11);
        var info = T("", 12);
        toolbar.Children.Add(info);
        // The range holder draws the shade, moves the cursor and keeps rangeStart/rangeEnd.
        var picker = new RangePicker { owner = this, shade = shade, scale = scale, info = info, posBox = posBox, workspace = workspace, canvas = canvas };
        toolbar.Children.Add(B("LIMPAR INTERVALO", () =>
            {
                picker.ClearRange();
                Navigate("TIMELINE");
            }));
        picker.RefreshRange();
        // All mouse handling on the canvas goes to the picker, including a lost capture, so an
        // interrupted drag is also handed to it.
        canvas.MouseLeftButtonDown += picker.CanvasMouseDown;
        canvas.MouseMove += picker.CanvasMouseMove;
        canvas.MouseLeftButtonUp += picker.CanvasMouseUp;
        canvas.LostMouseCapture += picker.CanvasCaptureLost;
    }


    private System.Windows.FrameworkElement BuildColorTab()
    {
        var panel = new StackPanel { Margin = new Thickness(3) };
        panel.Children.Add(T("", 12));
        // OpenColors builds the list, swatch, channels, presets, fade and insert button into the
        // panel and hands back the clip maker the drag tile drops on a lane.
        panel.Children.Add(DragTile("ARRASTAR COR PARA PISTA", OpenColors(panel)));
        panel.Children.Add(T("", 11));
        return panel;
    }

    /// <summary>
    /// Packs the active timeline's name, clips, cues, markers and frame into a page, so it can be
    /// filed among OtherTimelines or listed with them.
    /// </summary>
    private TimelineDeckPage CurrentDeck() => new()
    {
        Name = show.TimelineName,
        Clips = show.Clips,
        Cues = show.Cues,
        Markers = show.Markers,
        Frame = show.Frame,
    };

    /// <summary>
    /// Any recording is finished first, without a redraw, since Navigate runs at the end. The
    /// output frame and the playing state are taken before playback stops, so they can feed the
    /// fade and the restart.
    /// </summary>
    private void SwitchDeck(TimelineDeckPage target)
    {
        if (audioRec) FinishAudioRec(false);
        var wasPlaying = playing;
        var previous = (byte[])output.Clone();
        playing = false;
        auto = false;
        playback.Stop();
        var i = show.OtherTimelines.IndexOf(target);
        if (i < 0) return;
        // The outgoing deck takes the target's slot, which keeps OtherTimelines holding the decks
        // other than the active one.
        show.OtherTimelines[i] = CurrentDeck();
        show.TimelineName = target.Name;
        show.Clips = target.Clips;
        show.Cues = target.Cues;
        show.Markers = target.Markers;
        show.Frame = target.Frame;
        // Selections, range, cursor, scroll and undo history refer to the old deck's clips, so
        // they are reset here.
        selectedCue = null; selectedClip = null;
        multiBlocks.Clear(); selectionAnchor = null;
        activeScene = chosenScene = null;
        rangeStart = rangeEnd = null;
        cursor = 0; timelineScrollX = timelineScrollY = 0;
        ClearTimelineHistory();
        deckFadeFrom = null;
        // Playback resumes from 0 on a deck that has content. A fade only runs when a fade time is
        // set, and it starts from the previous deck's output.
        if (wasPlaying && ShowEnd() > 0)
        {
            StartTimeline();
            if (deckFadeSeconds > 0)
            {
                deckFadeFrom = previous;
                deckFadeClock.Restart();
            }
        }
        else if (wasPlaying)
        {
            // A deck with no content goes dark, and motion and effect are reset.
            Array.Clear(show.Frame, 0, show.Frame.Length);
            motion = "Parado";
            effect = "Nenhum";
        }
        Navigate("TIMELINE");
    }

    /// <summary>
    /// Because this goes through SwitchDeck, the current deck is saved first; if it was playing,
    /// the blank deck blacks out.
    /// </summary>
    private void NewDeck(string name)
    {
        // A new page begins blank: the project patch remains common to all decks.
        var deck = new TimelineDeckPage { Name = name };
        show.OtherTimelines.Add(deck);
        SwitchDeck(deck);
    }

    /// <summary>
    /// Returns the first free number. With "Timeline 1" and "Timeline 3" taken, it returns
    /// "Timeline 2".
    /// </summary>
    private string UniqueDeck(string prefix)
    {
        var names = show.OtherTimelines.Select(x => x.Name).Append(show.TimelineName).ToHashSet();
        var n = 1; while (names.Contains(prefix + " " + n)) n++;
        return prefix + " " + n;
    }

    /// <summary>
    /// While recording, only the stop button and the REC label are shown; RecordAudioFrame writes
    /// that label's text.
    /// </summary>
    private void BuildDeckControls(Panel host)
    {
        if (audioRec)
        {
            host.Children.Add(B("■ STOP REC", () => FinishAudioRec(), "#B02A37"));
            recLabel = T("", 16);
            host.Children.Add(recLabel);
            return;
        }
        var decks = show.OtherTimelines.Append(CurrentDeck()).OrderBy(x => x.Name, StringComparer.CurrentCulture).ToArray();
        foreach (var deck in decks)
            if (deck.Name == show.TimelineName) host.Children.Add(B(deck.Name, () => { }, "#0D6EFD"));
            else host.Children.Add(B(deck.Name, () => SwitchDeck(deck)));
        host.Children.Add(B("+ TIMELINE", () => NewDeck(UniqueDeck("Timeline"))));
        var name = Box(show.TimelineName, 110);
        host.Children.Add(name);
        host.Children.Add(B("RENOMEAR ABA", () =>
        {
            // A blank name, or one equal to another deck's trimmed name, is ignored; the
            // comparison is exact, so case matters.
            if (!string.IsNullOrWhiteSpace(name.Text) && !show.OtherTimelines.Any(x => x.Name == name.Text.Trim()))
            {
                show.TimelineName = name.Text.Trim(); Navigate(page);
            }
        }));
        var fade = Combo(new[] { "Imediato", "Fade 350ms", "Fade 1s" });
        // 0 selects Imediato and 1 selects Fade 1s, and any other value shows as 350 ms; the
        // handler below maps the choice back.
        fade.SelectedIndex = deckFadeSeconds == 0 ? 0 : deckFadeSeconds == 1 ? 2 : 1;
        fade.SelectionChanged += (_, _) => deckFadeSeconds = fade.SelectedIndex == 0 ? 0 : fade.SelectedIndex == 2 ? 1.0 : 0.35;
        host.Children.Add(fade);
        host.Children.Add(B("AUDIO TIMECODE REC", OpenAudioRec, "#A92336"));
        // FinishAudioRec returns at once when not recording, so this button is harmless here.
        host.Children.Add(B("■ STOP REC", () => FinishAudioRec(), "#B02A37"));
        recLabel = T(audioRec ? "● REC" : "REC OFF", 12);
        host.Children.Add(recLabel);
    }

    /// <summary>
    /// Opens a modal dialog that throws when the patch is empty. Item i in the device list is
    /// WaveInEvent device number i, and the remembered device is clamped into the list.
    /// </summary>
    private void OpenAudioRec()
    {
        if (audioRec) return;
        if (show.Fixtures.Count == 0) throw new Exception("Adicione aparelhos ao patch primeiro.");
        var w = new Window { Owner = this, Title = "Audio Timecode REC", Width = 480, Height = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(ColorFrom("#212529")), Foreground = Brushes.White };
        var c = new StackPanel { Margin = new Thickness(14) }; w.Content = c;
        c.Children.Add(T("", 14));
        var devices = new ComboBox();
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
            devices.Items.Add($"{i} | {WaveInEvent.GetCapabilities(i).ProductName}");
        devices.SelectedIndex = devices.Items.Count == 0 ? -1 :
            Math.Clamp(recDevice, 0, devices.Items.Count - 1);
        c.Children.Add(devices);
        c.Children.Add(T("", 14));
        var styles = Combo(["Banda / forró", "Eletrônica", "Valsa"]);
        styles.SelectedItem = recStyle;
        c.Children.Add(styles);
        c.Children.Add(T("", 14));
        var offset = Box(audioOffsetMs.ToString(), 120);
        c.Children.Add(offset);
        c.Children.Add(T("", 14));
        var amount = Box(audioBandAmount.ToString(), 120);
        c.Children.Add(amount);
        c.Children.Add(T("", 12));
        c.Children.Add(B("● INICIAR REC", () =>
        {
            // The choices are stored in fields before recording starts, so the dialog reopens with
            // the last values.
            if (devices.SelectedIndex < 0) throw new Exception("Selecione uma entrada.");
            recDevice = devices.SelectedIndex; recStyle = styles.SelectedItem as string ?? recStyle;
            audioOffsetMs = Limit(offset, -500, 500); audioBandAmount = Limit(amount, 0, 100);
            BeginAudioRec(); w.Close();
        }, "#A92336"));
        w.ShowDialog();
    }

    /// <summary>
    /// If the input fails to start, it is disposed and the error rethrown before any show state
    /// changes.
    /// </summary>
    private void BeginAudioRec()
    {
        StopAudioTimecode();
        var input = new AudioBeatInput();
        try { input.Start(recDevice); }
        catch { input.Dispose(); throw; }
        // Playing is cleared before NewDeck, so SwitchDeck does not restart playback on the blank
        // page.
        playing = false; playback.Stop(); auto = false;
        // Any running/default deck is stopped and saved. Recording starts on its own blank page.
        NewDeck(UniqueDeck("Audio REC"));
        // The input is attached after the deck switch. audioRec is set last, so RecordAudioFrame
        // and ApplyRecMusic stay idle until everything is ready.
        audioInput = input;
        ApplyAutoPreset(recStyle);
        autoFullRange = autoChangeMove = false; autoShape = "Figura 8"; autoWheel = false;
        if (recStyle == "Valsa")
        {
            // The waltz style forces the Respiração pattern and turns off hardware strobe on both
            // Atomic parts.
            atomicPattern = atomicWhitePattern = "Respiração";
            atomicRgbHardwareStrobe = atomicWhiteHardwareStrobe = false;
        }
        audioRate = autoBpm; audioSerial = 0;
        recEnergy = recLastEnergy = recDropUntil = 0; recNext = 0;
        StartAuto(); recClock.Restart(); audioRec = true;
        Navigate("TIMELINE");
    }

    /// <summary>
    /// The guard makes repeat calls harmless. The flag is cleared first so frame recording and
    /// music shaping stop.
    /// </summary>
    private void FinishAudioRec(bool redraw = true)
    {
        if (!audioRec) return;
        audioRec = false;
        recClock.Stop(); StopAuto(); StopAudioTimecode();
        // The captured deck becomes canonical; leave it ready for playback/editing.
        cursor = 0; show.Frame = new byte[DmxUsb.UniverseSize];
        // Zoom fits the recording. A 60 s show gives 1100/70 ≈ 15.7; anything up to 20 s uses the
        // 30 s floor, which gives about 36.7.
        zoom = Math.Clamp(1100 / Math.Max(30, ShowEnd() + 10), .15, 150);
        if (redraw) Navigate("TIMELINE");
    }

    private void RecordAudioFrame(byte[] sent)
    {
        if (!audioRec) return;
        var now = recClock.Elapsed.TotalSeconds;
        // Item5 is the input's running flag, so a stopped device or 600 s elapsed ends the
        // recording.
        if (audioInput is null || !audioInput.Read().Item5 || now >= 600)
        {
            FinishAudioRec(); return;
        }
        if (recLabel is not null) recLabel.Text = $"● REC {now:0.0}s • {audioRate:0} BPM";
        if (now < recNext) return;
        // At most one sample every 0.1 s, without catching up on a backlog. With recNext 1.0, a
        // call at 1.03 sets 1.1 and a call at 1.5 sets 1.5.
        recNext = Math.Max(recNext + .1, now);
        // The first cue starts at 0. Each later cue stretches the previous cue's hold up to its
        // own start: with a previous start of 2.2 and a fade of .06, a new cue at 2.3 gets a hold
        // of .04.
        var start = show.Cues.Count == 0 ? 0 : now;
        if (show.Cues.Count > 0)
        {
            var previous = show.Cues[^1];
            previous.Hold = Math.Max(0, start - previous.Start - previous.Fade);
        }
        show.Cues.Add(new Cue
        {
            Name = $"Audio {now:0.00}s", Start = start,
            Fade = show.Cues.Count == 0 ? 0 : .06, Hold = show.Cues.Count == 0 ? .1 : .04,
            Frame = (byte[])sent.Clone(),
        });
    }

    /// <summary>
    /// Impact weights onset bands 1–3 (summing to 1), scaled by audioBandAmount as a percent. With
    /// all three at .5 and an amount of 50, impact is .25.
    /// </summary>
    private void ApplyRecMusic(byte[] frame, double beat, double[] bands)
    {
        if (!audioRec) return; // must not alter the normal autopilot/manual results
        var onsets = syncedOnsets;
        var impact = (.4 * onsets[1] + .35 * onsets[2] + .25 * onsets[3]) * audioBandAmount / 100;
        var energy = .6 * bands[0] + .4 * bands[1];
        recEnergy += .025 * (energy - recEnergy);
        var now = recClock.Elapsed.TotalSeconds;
        // For Eletrônica after 3 s, energy above both .35 and 1.7 times its slow average, together
        // with a jump over .12 or a strong onset 0, opens a 2 s drop window.
        if (recStyle == "Eletrônica" && now > 3 && energy > Math.Max(.35, recEnergy * 1.7) &&
            (energy - recLastEnergy > .12 || onsets[0] > .55)) recDropUntil = now + 2;
        recLastEnergy = energy;
        var order = 0;
        foreach (var fixture in show.Fixtures.Where(f => IsTrack(f, "Moving")).OrderBy(f => f.Address))
        {
            // Real pan/tilt travel: not the virtual X/Y cue canvas.
            var phase = beat * 2 * Math.PI / (recStyle == "Valsa" ? 24 : recStyle == "Eletrônica" ? 8 : 12) + order * Math.PI / 2;
            var travel = recStyle == "Valsa" ? .22 : recStyle == "Eletrônica" ? .42 : .32;
            Axis(frame, fixture, "pan", .5 + travel * Math.Sin(phase));
            Axis(frame, fixture, "tilt", .5 + travel * Math.Cos(phase));
            var level = recStyle == "Valsa" ? .55 + .15 * bands[2] :
                        recStyle == "Eletrônica" ? (now < recDropUntil ? ((order + (int)Math.Floor(beat)) % 2 == 0 ? .8 : .08) : .45 + .3 * energy) :
                                                   .42 + .25 * energy + .18 * impact + .1 * bands[2];
            Intensity(frame, fixture, (int)(255 * Math.Clamp(level, 0d, 1d)));
            order++;
        }
        foreach (var atomic in show.Fixtures.Where(IsAtomic39))
        {
            var index = atomic.Address - 1;
            // Each such fixture takes 39 channels from its address; one that would run past the
            // frame is skipped.
            if (index < 0 || index + 39 > frame.Length) continue;
            var gain = recStyle == "Valsa" ? .25 + .2 * bands[2] :
                       recStyle == "Eletrônica" ? .35 + .45 * energy + .15 * onsets[0] :
                                                  .3 + .45 * impact + .15 * energy;
            // Channels 31–38 of the block are scaled by gain and rounded into 0–255.
            for (var q = 0; q < 8; q++)
                frame[index + 31 + q] = (byte)Math.Clamp(Math.Round(frame[index + 31 + q] * gain), 0, 255);
            if (recStyle == "Valsa") frame[index + 1] = frame[index + 2] = frame[index + 28] = frame[index + 29] = 0;
        }
    }

    /// <summary>
    /// The frame is reset to the previous deck's output and passed to FadeFrame with the new deck's
    /// frame and progress t. For a 0.35 s fade, 0.175 s in gives t = 0.5. The fade ends once t
    /// reaches 1 or playback stops.
    /// </summary>
    private void ApplyDeckFade(byte[] frame)
    {
        if (deckFadeFrom is null) return;
        var t = deckFadeClock.Elapsed.TotalSeconds / deckFadeSeconds;
        if (t >= 1 || !playing) { deckFadeFrom = null; return; }
        var current = (byte[])frame.Clone();
        Array.Copy(deckFadeFrom, frame, DmxUsb.UniverseSize);
        FadeFrame(frame, current, Math.Clamp(t, 0d, 1d));
    }

    /// <summary>
    /// The file's trimmed text becomes both the preference and savedPref. Errors are ignored and
    /// leave the preference as it was.
    /// </summary>
    private void LoadUsbPreference()
    {
        try
        {
            if (System.IO.File.Exists(prefPath))
                usb.Preferred = savedPref = System.IO.File.ReadAllText(prefPath).Trim();
        }
        catch { }
    }

    private void SaveUsbPreference()
    {
        try
        {
            // Nothing is written when the preference is empty or matches what was last loaded or
            // saved. savedPref changes only after a successful write, so a failed write is tried
            // again.
            if (string.IsNullOrEmpty(usb.Preferred) || savedPref == usb.Preferred) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(prefPath)!);
            System.IO.File.WriteAllText(prefPath, usb.Preferred);
            savedPref = usb.Preferred;
        }
        catch { }
    }

    /// <summary>
    /// Address is 1-based. When playing, the live output becomes show.Frame before stopping, so
    /// what is on stage is kept.
    /// </summary>
    private void ClearPatchRange(int address, int count)
    {
        if (playing) show.Frame = (byte[])output.Clone();
        playing = false;
        auto = false;
        motion = "Parado";
        effect = "Nenhum";
        playback.Stop();
        // The same range is cleared in the live frame, the pre-playback snapshot and every cue and
        // frame of every deck. Array.Clear throws if the range runs past a frame's end.
        Array.Clear(show.Frame, address - 1, count);
        Array.Clear(initial, address - 1, count);
        foreach (var c in show.Cues) Array.Clear(c.Frame, address - 1, count);
        foreach (var deck in show.OtherTimelines)
        {
            Array.Clear(deck.Frame, address - 1, count);
            foreach (var c in deck.Cues) Array.Clear(c.Frame, address - 1, count);
        }
        // Undo entries still hold the old channel values, so the history is cleared.
        ClearTimelineHistory();
    }
}
