/*
 * Runs the stage programmer and the timeline range picker. The XY pad turns a mouse position into
 * pan and tilt for the targeted fixtures. The fader console lists their channels, either as all
 * 512 DMX addresses or grouped by role, eight faders per bank. Pad and fader edits call
 * BeginStageManual, write show.Frame directly and then call Tick. RangePicker turns a click on the
 * timeline canvas into a cursor move and a drag of more than 3 pixels into a quantised time range,
 * tracking the drag with mouse capture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelraRen;

public partial class MainWindow : Window
{
    private sealed partial class StageProgrammer
    {
        /// <summary>
        /// Maps the pointer to 0..1 with y inverted so the top is 1: a click at (150, 75) on a
        /// 300×300 pad gives x 0.5 and y 0.75. It is ignored while audio is recording or before the
        /// pad has a width, which avoids a division by zero.
        /// </summary>
        internal void MovePad(MouseEventArgs e)
        {
            if (window.audioRec || pad.ActualWidth < 1) return;
            var point = e.GetPosition(pad);
            var x = Math.Clamp(point.X / pad.ActualWidth, 0, 1);
            var y = 1 - Math.Clamp(point.Y / pad.ActualHeight, 0, 1);
            // Passes true because the pad only drives pan and tilt, the same flag the faders
            // compute with IsMotionAddress.
            window.BeginStageManual(true);
            foreach (Fixture f in targets.SelectedItems)
            {
                window.Axis(window.show.Frame, f, "pan", x);
                window.Axis(window.show.Frame, f, "tilt", y);
            }
            // The normalised position is stored in state so the pad marker can be redrawn from it.
            state.PadX = x;
            state.PadY = y;
            UpdatePad();
            RefreshChannelSliders();
            window.Tick();
        }

        internal void PadMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Capture keeps move events coming when the pointer leaves the pad; PadMouseMove only
            // acts while capture is held and the left button is down.
            pad.CaptureMouse();
            MovePad(e);
            e.Handled = true;
        }

        internal void PadMouseMove(object sender, MouseEventArgs e)
        {
            if (pad.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) MovePad(e);
        }

        internal void PadMouseUp(object sender, MouseButtonEventArgs e)
        {
            pad.ReleaseMouseCapture();
        }

        internal void RefreshSliders()
        {
            // Saves the console mode and target Ids into state before rebuilding, then throws away
            // all faders.
            state.FullUniverse = all.IsChecked == true;
            state.Programmer = targets.SelectedItems.Cast<Fixture>().Select(f => f.Id).ToList();
            RefreshScanners();
            sliders.Children.Clear();
            channelSliders.Clear();
            // Fixture Address is 1-based and each role takes the next channel, so Address 10 with
            // roles [dimmer, red] maps to 0-based 9 and 10. Channels outside 0..511 are dropped,
            // and where fixtures overlap the first one listed wins.
            var channelsByAddress = targets.SelectedItems.Cast<Fixture>()
                .SelectMany(f => f.Roles.Select((role, i) => (Address: f.Address - 1 + i, Role: role, FixtureName: f.Name)))
                .Where(c => c.Address >= 0 && c.Address < 512)
                .GroupBy(c => c.Address)
                .ToDictionary(g => g.Key, g => g.First());
            var channels = new List<(string Label, int[] Addresses, bool Enabled, string Tip)>();
            if (state.FullUniverse)
            {
                // Universe mode makes one fader per address, labelled 1-based with three digits;
                // an unpatched address or a reset role gets a disabled fader.
                foreach (var address in Enumerable.Range(0, 512))
                {
                    var found = channelsByAddress.TryGetValue(address, out var c);
                    channels.Add(($"{address + 1:000} {(found ? c.Role : "—")}", new[] { address }, found && c.Role != "reset",
                        found ? $"{c.FixtureName} / {c.Role}" : "Canal não selecionado"));
                }
            }
            else
            {
                var roles = new (string Role, string Label)[]
                {
                    ("dimmer", "Dimmer"), ("red", "Vermelho"), ("green", "Verde"), ("blue", "Azul"), ("white", "Branco"),
                    ("modeRGB", "Efeito RGB"), ("speedRGB", "Veloc. RGB"), ("strobeRGB", "Strobo RGB"),
                    ("modeWhite", "Efeito branco"), ("speedWhite", "Veloc. branco"), ("strobeWhite", "Strobo branco"),
                    ("pan", "PAN"), ("tilt", "TILT"), ("moveSpeed", "Veloc. move"), ("shutter", "Shutter"), ("strobe", "Strobo"),
                    ("macro", "Efeito"), ("effectSpeed", "Veloc. efeito"), ("colorWheel", "Cor roda"), ("gobo", "Gobo"),
                    ("prism", "Prisma"), ("ringDimmer", "Dimmer anel"), ("ringMode", "Modo anel"), ("ringEffect", "Efeito anel"),
                    ("ringColor", "Cor anel")
                };
                // Selected roles missing from the fixed list are added after it under their raw
                // names; reset and fine pan/tilt never get a fader here.
                var extra = channelsByAddress.Values.Select(c => c.Role).Distinct()
                    .Where(r => r != "reset" && r != "panFine" && r != "tiltFine" && !roles.Any(x => x.Role == r))
                    .Select(r => (Role: r, Label: r));
                foreach (var role in roles.Concat(extra))
                {
                    // One fader drives every selected address that has the role, in address order.
                    var addresses = channelsByAddress.Values.Where(c => c.Role == role.Role).Select(c => c.Address).OrderBy(a => a).ToArray();
                    if (addresses.Length != 0)
                        channels.Add((role.Label, addresses, true,
                            $"{role.Label} • {addresses.Length} canais dos aparelhos selecionados. Modos e velocidades: valores DMX conforme manual."));
                }
            }
            // The bank is clamped to the last one that exists: 17 channels give banks 0–2, shown
            // as 3; an empty list gives bank 0 and a count of 1.
            state.ConsolePage = Math.Clamp(state.ConsolePage, 0, Math.Max(0, (channels.Count - 1) / 8));
            pageLabel.Text = $"{(state.FullUniverse ? "DMX" : "ATRIBUTOS")} • BANCO {state.ConsolePage + 1}/{Math.Max(1, (channels.Count + 7) / 8)}";
            if (channels.Count == 0)
            {
                var empty = window.T("Selecione aparelhos no scanner", 12);
                empty.TextWrapping = TextWrapping.Wrap;
                sliders.Children.Add(empty);
                return;
            }
            foreach (var ch in channels.Skip(state.ConsolePage * 8).Take(8))
            {
                var strip = new StackPanel { Margin = new Thickness(2), Background = new SolidColorBrush(ColorFrom("#343839")) };
                var name = window.T(ch.Label, 10);
                name.TextAlignment = TextAlignment.Center;
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.Margin = new Thickness(1);
                strip.Children.Add(name);
                // Shows MIX when the grouped addresses differ; the fader itself starts at the
                // value of the first address.
                var value = window.T(ch.Addresses.All(i => window.show.Frame[i] == window.show.Frame[ch.Addresses[0]])
                    ? window.show.Frame[ch.Addresses[0]].ToString("000")
                    : "MIX", 11);
                value.TextAlignment = TextAlignment.Center;
                value.Margin = new Thickness(1);
                value.Foreground = Brushes.LightGreen;
                strip.Children.Add(value);
                var s = new Slider
                {
                    Orientation = Orientation.Vertical,
                    Minimum = 0,
                    Maximum = 255,
                    Value = window.show.Frame[ch.Addresses[0]],
                    IsEnabled = ch.Enabled,
                    Height = 122,
                    Width = 37,
                    Margin = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                s.Template = faderTemplate;
                s.ToolTip = ch.Tip;
                strip.Children.Add(s);
                sliders.Children.Add(strip);
                // Records which addresses this fader drives.
                channelSliders[s] = ch.Addresses;
                s.ValueChanged += (_, _) =>
                {
                    value.Text = ((int)s.Value).ToString("000");
                    // The readout always follows the fader, but Frame is left alone while
                    // refreshing is set, while audio is recording, or when the fader is disabled.
                    if (refreshing || window.audioRec || !s.IsEnabled) return;
                    window.BeginStageManual(ch.Addresses.Any(IsMotionAddress));
                    foreach (var address in ch.Addresses)
                        window.show.Frame[address] = (byte)Math.Round(s.Value);
                    window.Tick();
                };
            }
        }

        /// <summary>
        /// True when the address falls inside a selected fixture's channel span and the role at
        /// that offset is pan, tilt or their fine channels.
        /// </summary>
        internal bool IsMotionAddress(int address)
        {
            return targets.SelectedItems.Cast<Fixture>().Any(f =>
                address >= f.Address - 1 && address < f.Address - 1 + f.Roles.Length &&
                new[] { "pan", "panFine", "tilt", "tiltFine" }.Contains(f.Roles[address - f.Address + 1]));
        }

        internal void TargetsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new target set always goes back to the first bank.
            state.ConsolePage = 0;
            RefreshSliders();
        }

        internal void StageListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a fixture on the stage list makes it the only target.
            if (stageList.SelectedItem is Fixture fixture)
            {
                targets.UnselectAll();
                targets.SelectedItems.Add(fixture);
            }
        }

        internal void UniverseChecked(object sender, RoutedEventArgs e)
        {
            // Switching between universe and role view restarts at the first bank.
            state.ConsolePage = 0;
            RefreshSliders();
        }

        internal void UniverseUnchecked(object sender, RoutedEventArgs e)
        {
            state.ConsolePage = 0;
            RefreshSliders();
        }
    }

    /// <summary>
    /// Its fields are set by whoever creates it; scale is pixels per second of timeline.
    /// </summary>
    private sealed class RangePicker
    {
        public MainWindow owner = null!;
        public System.Windows.Shapes.Rectangle shade = null!;
        public double scale;
        public TextBlock info = null!;
        public TextBox posBox = null!;
        public Grid workspace = null!;
        public double px;
        public Canvas canvas = null!;
        public double origin;
        public bool moved;
        public bool dragging;

        internal void RefreshRange()
        {
            // The shade is only shown when both ends exist, and it is at least 1 pixel wide.
            var hasRange = owner.rangeStart.HasValue && owner.rangeEnd.HasValue;
            shade.Visibility = hasRange ? Visibility.Visible : Visibility.Collapsed;
            if (hasRange)
            {
                Canvas.SetLeft(shade, owner.rangeStart!.Value * scale);
                shade.Width = Math.Max(1, (owner.rangeEnd!.Value - owner.rangeStart.Value) * scale);
            }
            info.Text = hasRange
                ? $"SELEÇÃO {owner.rangeStart:0.00}–{owner.rangeEnd:0.00}s | {owner.InsertDuration:0.00}s"
                : "Sem intervalo • padrão 8s";
        }

        internal void SetCursor(double v)
        {
            // Moves the play cursor and keeps the head line, time label and position box in step
            // with it.
            owner.cursor = v;
            if (owner.head is not null) owner.head.X1 = owner.head.X2 = v * scale;
            if (owner.timeLabel is not null) owner.timeLabel.Text = $"{v:0.00}s";
            posBox.Text = v.ToString("0.00");
        }

        internal void ClearRange()
        {
            owner.rangeStart = owner.rangeEnd = null;
            RefreshRange();
        }

        /// <summary>
        /// Turns a canvas x into seconds using owner.Quant, clamped to 0..timelineLength.
        /// </summary>
        internal double TimeAt(double x)
        {
            return Math.Clamp(owner.Quant(x / scale), 0, owner.timelineLength);
        }

        internal void CanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press clears any range and moves the cursor; the drag only counts as started if
            // capture is granted.
            if (owner.playing) return;
            workspace.Focus();
            px = e.GetPosition(canvas).X;
            origin = TimeAt(px);
            owner.rangeStart = owner.rangeEnd = null;
            SetCursor(origin);
            RefreshRange();
            moved = false;
            dragging = canvas.CaptureMouse();
            e.Handled = true;
        }

        internal void CanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            var x = e.GetPosition(canvas).X;
            // Moves of 3 pixels or less are still a plain click; once exceeded, moved stays true
            // for the rest of the drag.
            if (Math.Abs(x - px) > 3) moved = true;
            if (!moved) return;
            var time = TimeAt(x);
            // Start and end are ordered so dragging leftward works; the cursor follows the range
            // start.
            owner.rangeStart = Math.Min(origin, time);
            owner.rangeEnd = Math.Max(origin, time);
            SetCursor(owner.rangeStart.Value);
            RefreshRange();
        }

        internal void CanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            canvas.ReleaseMouseCapture();
            // A click without movement, or an InsertDuration under 0.051s, discards the range.
            if (!moved || owner.InsertDuration < .051) owner.rangeStart = owner.rangeEnd = null;
            RefreshRange();
            e.Handled = true;
        }

        internal void CanvasCaptureLost(object sender, MouseEventArgs e)
        {
            // Losing capture ends the drag but keeps whatever range was already drawn.
            dragging = false;
        }
    }
}
