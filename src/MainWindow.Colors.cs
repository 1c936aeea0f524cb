/*
 * Builds the colour panel for the timeline: a fixture list, four 0–255 RGBW sliders with a preview
 * swatch, dimmer and colour-wheel options, preset buttons, a fade box and an insert button. Every
 * control writes straight into window fields (colorR, colorDim, colorUseWheel and the rest), and
 * it also starts from them, so a reopened panel shows the last values. The insert button adds one
 * clip per selected fixture that has a matching role. The returned local function builds a
 * fixture-less clip from the same fields, and both read the fade box at the moment they run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

using Media = System.Windows.Media;

namespace WelraRen;

public partial class MainWindow
{
    /// <summary>
    /// Builds the colour panel into field (the TIMELINE colour tab) and returns the maker of the
    /// colour clip its drag tile drops. Colour, dimmer, wheel and fade values persist in fields
    /// between openings.
    /// </summary>
    Func<Clip> OpenColors(Panel field)
    {
        var list = new ListBox { SelectionMode = SelectionMode.Extended, Height = 150, ToolTip = "Selecione um ou mais aparelhos." };
        // Keeps colorTargets in step with the list by fixture Id, so the chosen fixtures outlast
        // this panel; removed items are handled before added ones.
        list.SelectionChanged += (_, e) =>
        {
            foreach (Fixture f in e.RemovedItems) colorTargets.Remove(f.Id);
            foreach (Fixture f in e.AddedItems) colorTargets.Add(f.Id);
        };
        show.Fixtures.OrderBy(f => f.Address).ToList().ForEach(f => list.Items.Add(f));
        // Reselects the fixtures chosen in a previous opening; each add raises SelectionChanged,
        // which adds the Id to colorTargets again.
        foreach (var f in list.Items.Cast<Fixture>().Where(f => colorTargets.Contains(f.Id)).ToList()) list.SelectedItems.Add(f);
        var all = B("Selecionar todos", () => list.SelectAll());
        field.Children.Add(new StackPanel { Children = { new TextBlock { Text = "Aparelhos" }, list, all } });
        var swatch = new Border { Width = 42, Height = 22, HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Brushes.DimGray, BorderThickness = new(1) };
        // The swatch adds white to each channel and caps it at 255, for example R=200 with W=100
        // shows full red; the clip DisplayColor uses the same mix.
        void UpdateSwatch() => swatch.Background = new SolidColorBrush(Media.Color.FromRgb((byte)Math.Min(255, colorR + colorW), (byte)Math.Min(255, colorG + colorW), (byte)Math.Min(255, colorB + colorW)));
        var panel = new StackPanel();
        // Local helper that adds a label and an integer 0–255 slider to panel; each change stores
        // the value through change, rewrites the label and recolours the swatch.
        Slider Slider(string name, int val, Action<int> change)
        {
            var label = T($"{name}: {val}", 11); panel.Children.Add(label);
            var s = new Slider { Minimum = 0, Maximum = 255, Value = val, TickFrequency = 1, IsSnapToTickEnabled = true };
            s.ValueChanged += (_, e) => { var v = (int)e.NewValue; change(v); label.Text = $"{name}: {v}"; UpdateSwatch(); };
            panel.Children.Add(s); return s;
        }
        var red = Slider("Vermelho (R)", colorR, v => colorR = v);
        var green = Slider("Verde (G)", colorG, v => colorG = v);
        var blue = Slider("Azul (B)", colorB, v => colorB = v);
        var white = Slider("Branco (W)", colorW, v => colorW = v);
        var r0 = new RadioButton { IsChecked = colorUseDim, GroupName = "cdim", Content = "Intensidade manual" };
        r0.Checked += (_, _) => colorUseDim = true;
        var r1 = new RadioButton { IsChecked = !colorUseDim, GroupName = "cdim", Content = "Sem dimmer no clip" };
        r1.Checked += (_, _) => colorUseDim = false;
        var dimBox = Slider("Intensidade", colorDim, v => colorDim = v);
        var wheelPanel = new StackPanel();
        var r2 = new RadioButton { IsChecked = colorUseWheel, GroupName = "cwheel", Content = "Usar roda de cor" };
        r2.Checked += (_, _) => colorUseWheel = true;
        var r3 = new RadioButton { IsChecked = !colorUseWheel, GroupName = "cwheel", Content = "Sem roda de cor" };
        r3.Checked += (_, _) => colorUseWheel = false;
        var wheelBox = Slider("Roda de cor", colorWheel, v => colorWheel = v);
        // Slider always appends to panel, so the dimmer and wheel sliders are taken out here and
        // placed in their own groups next to their radio buttons.
        panel.Children.Remove(wheelBox); panel.Children.Remove(dimBox);
        foreach (var element in new UIElement[] { r2, wheelBox, r3 }) wheelPanel.Children.Add(element);
        var presetPanel = new WrapPanel();
        // Each preset only moves the four sliders; their ValueChanged handlers then store the
        // fields and update the swatch.
        foreach (var c in presetColors)
            presetPanel.Children.Add(B(c.Item1, () =>
            {
                red.Value = c.Item2;
                green.Value = c.Item3;
                blue.Value = c.Item4;
                white.Value = c.Item5;
            }, c.Item6));
        UpdateSwatch();
        var fade = Box($"{colorFade:0.##}", 75);
        var apply = B("Inserir atributos", () =>
        {
            // Insertion is refused while the timeline is playing.
            if (playing) return;
            var pick = list.SelectedItems.Cast<Fixture>().ToList();
            if (pick.Count == 0) { MessageBox.Show("Selecione aparelhos."); return; }
            // Fade is clamped to 0..half the insert length so fade in plus fade out fit inside the
            // clip, for example an 8s insert allows at most 4s.
            colorFade = Limit(fade, 0, InsertDuration / 2);
            // The undo snapshot is taken before any clip is added, so one undo removes the whole
            // batch.
            PushTimelineUndo("Inserir cores na timeline");
            // Every clip in this batch starts at this same time; cursor is not advanced inside the
            // loop.
            var cursor = SequentialStart(InsertStart);
            var added = 0;
            foreach (var fixture in pick)
            {
                var attrs = new Dictionary<string, int>();
                // Only the colour roles the fixture actually has are written.
                foreach (var (role, value) in new[] { ("red", colorR), ("green", colorG), ("blue", colorB), ("white", colorW) })
                    if (fixture.Roles.Contains(role)) attrs[role] = value;
                if (colorUseWheel && fixture.Roles.Contains("colorWheel")) attrs["colorWheel"] = colorWheel;
                // A fixture with no RGBW role and no enabled wheel is skipped; the dimmer is added
                // after this check, so a dimmer alone does not keep it.
                if (attrs.Count == 0) continue;
                if (colorUseDim) attrs["dimmer"] = colorDim;
                // DisplayColor is the capped RGB+W mix as hex, for example R=255, G=170, B=0, W=0
                // gives #FFAA00.
                var clip = new Clip { Track = Kind(fixture), Name = "Atributos", ColorLayer = true, FixtureId = fixture.Id, Start = cursor, Duration = InsertDuration, Attributes = attrs, FadeIn = colorFade, FadeOut = colorFade, DisplayColor = $"#{Math.Min(255, colorR + colorW):X2}{Math.Min(255, colorG + colorW):X2}{Math.Min(255, colorB + colorW):X2}" };
                show.Clips.Add(clip);
                // After the loop the last added clip is the selected one.
                selectedClip = clip;
                added++;
            }
            if (added == 0) { MessageBox.Show("Nenhum aparelho com RGBW ou roda de cor habilitada."); return; }
            // This notice appears when some but not all picked fixtures were skipped.
            if (added < pick.Count) MessageBox.Show("Alguns aparelhos foram ignorados: habilite a roda de cor para modelos sem RGBW.");
            selectedCue = null;
            timelineFilter = "Todos";
            AdvanceInsert();
            Navigate(page);
            MessageBox.Show($"Cor inserida em {added} unidade(s)");
        });

        Clip CreateColor()
        {
            // Unlike the insert button, this writes all four colour keys whatever the target, and
            // it leaves Track, FixtureId and Start unset.
            colorFade = Limit(fade, 0, InsertDuration / 2);
            var attrs = new Dictionary<string, int> { ["red"] = colorR, ["green"] = colorG, ["blue"] = colorB, ["white"] = colorW };
            if (colorUseWheel) attrs["colorWheel"] = colorWheel;
            if (colorUseDim) attrs["dimmer"] = colorDim;
            return new Clip
            {
                Name = "Atributos",
                ColorLayer = true,
                Duration = InsertDuration,
                Attributes = attrs,
                FadeIn = colorFade,
                FadeOut = colorFade,
                DisplayColor = $"#{Math.Min(255, colorR + colorW):X2}{Math.Min(255, colorG + colorW):X2}{Math.Min(255, colorB + colorW):X2}"
            };
        }

        field.Children.Add(new StackPanel { Children = { swatch, panel, new WrapPanel { Children = { T("Fade", 12), fade } }, new StackPanel { Children = { r0, dimBox, r1 } }, wheelPanel, presetPanel, apply } });
        // The returned function captures the fade box and fields, so each call uses their current
        // values.
        return CreateColor;
    }
    /// <summary>
    /// Each preset holds a name, R, G, B and W values, and a colour string that is passed to the
    /// button factory.
    /// </summary>
    static readonly (string, int, int, int, int, string)[] presetColors = { ("Red", 255, 0, 0, 0, "#C52B3B"), ("Green", 0, 255, 0, 0, "#198754"), ("Blue", 0, 0, 255, 0, "#2447A8"), ("Gold", 255, 170, 0, 0, "#926514"), ("Roxo", 170, 0, 255, 0, "#7533A5"), ("Ciano", 0, 255, 255, 0, "#0D6EFD"), ("Branco", 255, 255, 255, 255, "#626E80"), ("Preto", 0, 0, 0, 0, "#303030") };
}
