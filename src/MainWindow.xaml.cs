/*
 * Builds the automatic-show page and renders automatic lighting into a byte frame. The page's
 * sliders, checkboxes and combo boxes write straight into fields of this class, and RenderAuto
 * reads those same fields on every frame to set colour, movement and intensity for each enabled
 * fixture. Fixtures are sorted into four banks by AutoKind. Presets and tap tempo rewrite the
 * fields, and the preset buttons call Navigate afterwards so the controls show the new values.
 * Detected fixture profiles are read from and written to a JSON catalogue under local application
 * data and merged into Profiles.All.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace WelraRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// When this is non-null, RenderAuto treats the show as sound-reactive and mixes band levels
    /// into movement amplitude and intensity.
    /// </summary>
    AudioBeatInput? audioInput;
    /// <summary>
    /// A percentage that RenderAuto divides by 100 to get the 0–1 reactive weight, used only while
    /// audioInput is set.
    /// </summary>
    double audioBandAmount = 70;
    /// <summary>
    /// Indexed by AutoKind: 0 moving heads, 1 atomic/strobe, 2 PAR LED, 3 others, in the same order
    /// as the card names in AutoPage.
    /// </summary>
    readonly AutoBank[] autoBanks = [new(), new(), new(), new()];
    readonly Stopwatch autoClock = new();
    /// <summary>
    /// Durations are in beats, autoFade and autoMaster are percentages, and autoPhase is the
    /// per-fixture movement offset in degrees.
    /// </summary>
    double autoBpm = 100, autoColorBeats = 16, autoMoveBeats = 8, autoFxBeats = 16,
        autoFade = 100, autoStrobeHz = 1, autoMaster = 100, autoAmplitude = 60, autoPhase = 20;
    bool autoMove = true, autoChangeMove = true, autoAlternate, autoWheel;
    string autoPalette = "Golden / quente", autoShape = "Infinito 8";
    /// <summary>
    /// Colour-wheel DMX values, chosen by the current palette index rather than blended.
    /// </summary>
    int[] autoWheelValues = [0, 15, 35, 55, 70, 95, 115, 135];
    /// <summary>
    /// A value of -1 marks that no tap has been recorded yet.
    /// </summary>
    double autoTapLast = -1;
    /// <summary>
    /// Holds up to the six most recent accepted tap intervals, in seconds, for a moving BPM
    /// average.
    /// </summary>
    readonly List<double> autoTaps = [];
    TextBlock autoState = null!;
    Slider bpmControl = null!;
    /// <summary>
    /// Used by the "Alternar" effect, which advances to the next entry every four effect cycles.
    /// </summary>
    static readonly string[] AutoFxRotation = ["Pulse", "Chase", "Onda dimmer", "Chase reverso"];
    /// <summary>
    /// Effect list offered only to the PAR LED bank. The other banks get a fixed list that includes
    /// Blinder, Blackout and Alternar.
    /// </summary>
    static readonly string[] ParFx = ["Fixo", "Strobo", "Flash", "Pulse", "Chase", "Chase reverso", "Onda dimmer", "Alternado", "Respiração"];
    string autoPreset = "";
    static readonly string[] AutoPresetNames = ["Valsa", "Casamento", "15 anos", "Recepção", "Banda / forró", "Pop rock", "Eletrônica", "Funk / pista", "Azul & ciano", "Romântico", "Gospel"];
    bool autoFastShapes, autoFullRange;
    static readonly string[] AutoShapes = ["Varredura", "Pêndulo", "Infinito 8", "Lissajous", "Arco ida e volta", "Marcha lenta fluida"];
    /// <summary>
    /// Keys must match autoPalette and each bank's Palette, because RenderAuto reads them with the
    /// indexer, which throws on an unknown key.
    /// </summary>
    static readonly Dictionary<string, string[]> AutoPalettes = new()
    {
        ["Golden / quente"] = ["#FFB000", "#FF7A00", "#FFFFFF"],
        ["Rosa / lilás"] = ["#FF1493", "#A020F0", "#FFE4F5"],
        ["Azul / ciano"] = ["#002FFF", "#00C8FF", "#031A4A"],
        ["Vermelho / festa"] = ["#FF0000", "#FF00FF", "#FFFFFF"],
        ["Verde / ouro"] = ["#00FF00", "#D4AF37", "#D8FF00"],
        ["Branco / elegante"] = ["#FFFFFF", "#B8D8FF", "#7F7F7F"],
        ["RGB / festa"] = ["#FF0000", "#FF00FF", "#00C8FF", "#002FFF", "#00FF00"],
        ["Frio / eletrônico"] = ["#00C8FF", "#002FFF", "#A020F0"],
        ["Âmbar / branco"] = ["#FFB000", "#FFFFFF", "#FFD06B"],
        ["Rainbow"] = ["#FF0000", "#FF00FF", "#00C8FF", "#002FFF", "#00FF00", "#FFFF00"]
    };

    /// <summary>
    /// Each control reads its field once, when the page is built. After that, its change handler
    /// writes the field directly, so a field changed in code is shown only after the page is
    /// rebuilt.
    /// </summary>
    void AutoPage()
    {
        H("DRATEREX LUZ  /  AUTO SHOW STUDIO");
        Page.Children.Add(T("", 14));
        autoState = T("", 18); Page.Children.Add(autoState); UpdateAutoState();
        var grid = Row();
        grid.Children.Add(B("▶ INICIAR AUTO", StartAuto, "#198754"));
        grid.Children.Add(B("■ PARAR AUTO", StopAuto, "#B02A37"));
        grid.Children.Add(B("TAP BPM", TapAuto, "#0D6EFD"));
        // Restarting autoClock puts the beat count back to zero, which realigns colour, movement
        // and effect cycles. It does nothing while auto is off.
        grid.Children.Add(B("REINICIAR FASE", () => { if (auto) { autoClock.Restart(); ResetAudioPhase(); } }, null));
        AudioControls();
        H("Estilos de show");
        grid = Row();
        foreach (string name in AutoPresetNames)
            grid.Children.Add(B(name, () => { ApplyAutoPreset(name); Navigate("AUTOMÁTICO"); }, null));
        var modelo = new Grid();
        modelo.ColumnDefinitions.Add(new ColumnDefinition());
        modelo.ColumnDefinitions.Add(new ColumnDefinition());
        Page.Children.Add(modelo);
        var sonoro = new StackPanel { Margin = new Thickness(6) };
        var movimento = new StackPanel { Margin = new Thickness(6) };
        modelo.Children.Add(sonoro);
        Grid.SetColumn(movimento, 1);
        modelo.Children.Add(movimento);
        sonoro.Children.Add(T("", 18));
        bpmControl = AutoSlider(sonoro, "BPM", 40, 200, autoBpm, v => autoBpm = v);
        AutoSlider(sonoro, "Trocar cor a cada (batidas)", 1, 32, autoColorBeats, v => autoColorBeats = v);
        AutoSlider(sonoro, "Transição de cor (%)", 0, 100, autoFade, v => autoFade = v);
        AutoSlider(sonoro, "Master geral (%)", 0, 100, autoMaster, v => autoMaster = v);
        AutoChoice(sonoro, "Paleta", AutoPalettes.Keys, autoPalette, v => autoPalette = v);
        AutoCheck(sonoro, "Alternar cores entre aparelhos", autoAlternate, v => autoAlternate = v);
        AutoCheck(sonoro, "Roda de cores (somente mapa confirmado)", autoWheel, v => autoWheel = v);
        sonoro.Children.Add(T("", 14));
        var wheel = Box(string.Join(" ", autoWheelValues), 250);
        sonoro.Children.Add(wheel);
        sonoro.Children.Add(B("APLICAR MAPA DA RODA", () =>
        {
            // A token that is not a number makes int.Parse throw. The count/range check throws as
            // well, and in both cases the previous map stays in effect.
            int[] values = wheel.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            if (values.Length != 8 || values.Any(v => v is < 0 or > 255)) throw new Exception("Informe oito valores de 0 a 255.");
            autoWheelValues = values;
        }, null));
        movimento.Children.Add(T("", 18));
        AutoCheck(movimento, "Movimentos dos Moving Heads", autoMove, v => autoMove = v);
        AutoCheck(movimento, "Alternar movimentos automaticamente", autoChangeMove, v => autoChangeMove = v);
        AutoCheck(movimento, "Incluir movimentos rápidos na alternância", autoFastShapes, v => autoFastShapes = v);
        AutoChoice(movimento, "Movimento", AutoShapes.Concat(FastMotionEffects), autoShape, v => autoShape = v);
        AutoSlider(movimento, "Ciclo de movimento (batidas)", 2, 64, autoMoveBeats, v => autoMoveBeats = v);
        AutoCheck(movimento, "Cobertura total PAN/TILT (ignora amplitude do preset)", autoFullRange, v => autoFullRange = v);
        AutoSlider(movimento, "Amplitude (%)", 0, 100, autoAmplitude, v => autoAmplitude = v);
        AutoSlider(movimento, "Defasagem (°)", 0, 180, autoPhase, v => autoPhase = v);
        AutoSlider(movimento, "Ciclo dos efeitos (batidas)", 1, 16, autoFxBeats, v => autoFxBeats = v);
        AutoSlider(movimento, "Strobo por dimmer (Hz)", 0.5, 3, autoStrobeHz, v => autoStrobeHz = v);
        H("Controle independente por família");
        var banks = new WrapPanel(); Page.Children.Add(banks);
        string[] names = ["MOVING HEAD", "ATOMIC / STROBO", "PAR LED", "OUTROS"];
        for (int k = 0; k < autoBanks.Length; k++)
        {
            var bank = autoBanks[k];
            int kind = k;
            var card = new StackPanel { Width = 280, Margin = new Thickness(6), Background = new Media.SolidColorBrush(ColorFrom("#343A40")) };
            banks.Children.Add(card);
            card.Children.Add(T(names[k], 18));
            // This count is taken once, when the page is built, so changes to the patch show only
            // after the page is rebuilt.
            card.Children.Add(T($"{show.Fixtures.Count(f => AutoKind(f) == kind)} aparelhos no Patch", 12));
            AutoCheck(card, "Participar do automático", bank.Enabled, v => bank.Enabled = v);
            AutoCheck(card, "Mudança de cores", bank.Colors, v => bank.Colors = v);
            AutoCheck(card, "Strobo (manual ON/OFF)", bank.Strobe, v => bank.Strobe = v);
            // The PAR LED bank (kind 2) gets ParFx. All other banks share the inline list.
            AutoChoice(card, "Efeito", kind == 2 ? ParFx : new[] { "Fixo", "Pulse", "Chase", "Onda dimmer", "Blinder", "Blackout", "Alternar" }, bank.Fx, v => bank.Fx = v);
            AutoSlider(card, "Dimmer (%)", 0, 100, bank.Level, v => bank.Level = v);
            if (kind == 1) AtomicControls(card);
            if (kind == 2)
            {
                // Counts PAR fixtures that pass the bank's current group filter, as of page build.
                card.Children.Add(T($"{show.Fixtures.Count(f => AutoKind(f) == 2 && AutoGroupMatch(f, bank))} no filtro atual", 12));
                card.Children.Add(B("ATIVAR TODOS OS PAR LED", () =>
                {
                    bank.Enabled = true; bank.Group = "Todos"; bank.Colors = true;
                    Navigate("AUTOMÁTICO");
                }, "#198754"));
                card.Children.Add(T("", 14));
                // Appending the current group before Distinct makes sure the stored value is in
                // the list, so SelectedItem can match it even if GroupNames no longer returns it.
                AutoChoice(card, "Grupo PAR LED", GroupNames().Concat([bank.Group]).Distinct(), bank.Group, v => bank.Group = v);
                // "Global" makes the PAR bank follow autoPalette instead of a palette of its own.
                AutoChoice(card, "Paleta PAR LED", new[] { "Global" }.Concat(AutoPalettes.Keys), bank.Palette, v => bank.Palette = v);
                AutoSlider(card, "Trocar cor a cada (batidas)", 1, 32, bank.ColorBeats, v => bank.ColorBeats = v);
                AutoSlider(card, "Ciclo PAR LED (batidas)", 0.5, 32, bank.FxBeats, v => bank.FxBeats = v);
                AutoSlider(card, "Transição PAR LED (%)", 0, 100, bank.Fade, v => bank.Fade = v);
            }
        }
        Page.Children.Add(T("", 14));
    }


    /// <summary>
    /// The slider is returned so a caller can drive it later, as TapAuto does through bpmControl.
    /// </summary>
    Slider AutoSlider(Panel p, string name, double min, double max, double val, Action<double> change)
    {
        var label = T($"{name}: {val:0.0}", 14); p.Children.Add(label);
        var s = new Slider { Minimum = min, Maximum = max, Value = val };
        p.Children.Add(s);
        s.ValueChanged += (_, e) => { label.Text = $"{name}: {e.NewValue:0.0}"; change(e.NewValue); };
        return s;
    }
    void AutoCheck(Panel p, string name, bool val, Action<bool> change)
    {
        var c = new CheckBox { Content = name, IsChecked = val }; p.Children.Add(c);
        // Both events are wired so the field follows every change of the box.
        c.Checked += (_, _) => change(true); c.Unchecked += (_, _) => change(false);
    }
    void AutoChoice(Panel p, string name, IEnumerable<string> items, string value, Action<string> change)
    {
        p.Children.Add(T(name, 14)); var c = Combo(items); c.SelectedItem = value; p.Children.Add(c);
        // A null or non-string selection is ignored and leaves the field unchanged.
        c.SelectionChanged += (_, _) => { if (c.SelectedItem is string s) change(s); };
    }
    /// <summary>
    /// Taps closer than 0.25 s or further apart than 2 s (above 240 or below 30 BPM) clear the
    /// history, and so does the first tap. For example, taps every 0.5 s average to 0.5, giving 60
    /// / 0.5 = 120 BPM, clamped to 40–200.
    /// </summary>
    void TapAuto()
    {
        double now = clock.Elapsed.TotalSeconds;
        double interval = now - autoTapLast;
        if (autoTapLast < 0 || interval > 2 || interval < 0.25) autoTaps.Clear();
        else
        {
            autoTaps.Add(interval);
            while (autoTaps.Count > 6) autoTaps.RemoveAt(0);
            autoBpm = Math.Clamp(60 / autoTaps.Average(), 40, 200);
            // Setting Value raises ValueChanged, which updates the slider label and writes autoBpm
            // again.
            if (bpmControl is not null) bpmControl.Value = autoBpm;
        }
        autoTapLast = now;
    }
    /// <summary>
    /// Tuple items in order: BPM, palette, colour beats, move beats, fade %, amplitude %, effect
    /// beats, atomic effect, PAR effect, atomic level, PAR level. Unknown names fall back to the
    /// default row. Strobe rate, phase, shape, wheel, full range and PAR group are left unchanged.
    /// </summary>
    void ApplyAutoPreset(string name)
    {
        autoPreset = name;
        var profile = name switch
        {
            "Casamento" => (80, "Branco / elegante", 16, 32, 100, 35, 8, "Fixo", "Respiração", 35, 65),
            "Valsa" => (72, "Rosa / lilás", 24, 48, 100, 25, 16, "Fixo", "Fixo", 20, 55),
            "15 anos" => (112, "Rosa / lilás", 8, 16, 60, 55, 4, "Onda dimmer", "Alternado", 45, 80),
            "Recepção" => (75, "Âmbar / branco", 32, 64, 100, 20, 16, "Fixo", "Respiração", 20, 50),
            "Banda / forró" => (110, "RGB / festa", 8, 16, 35, 65, 4, "Chase", "Pulse", 50, 80),
            "Pop rock" => (120, "RGB / festa", 8, 8, 40, 65, 4, "Onda dimmer", "Chase reverso", 60, 80),
            "Eletrônica" => (128, "Frio / eletrônico", 4, 8, 25, 75, 2, "Alternar", "Chase", 65, 90),
            "Funk / pista" => (130, "Rainbow", 4, 8, 20, 70, 2, "Chase", "Alternado", 60, 85),
            "Azul & ciano" => (105, "Azul / ciano", 12, 24, 80, 50, 8, "Onda dimmer", "Respiração", 40, 75),
            "Romântico" => (80, "Rosa / lilás", 24, 48, 100, 30, 16, "Fixo", "Respiração", 25, 60),
            "Gospel" => (95, "Âmbar / branco", 16, 32, 85, 45, 8, "Fixo", "Onda dimmer", 35, 70),
            _ => (100, "Golden / quente", 16, 24, 80, 45, 8, "Fixo", "Onda dimmer", 40, 75)
        };
        autoBpm = profile.Item1; autoPalette = profile.Item2; autoColorBeats = profile.Item3;
        autoMoveBeats = profile.Item4; autoFade = profile.Item5; autoAmplitude = profile.Item6;
        autoFxBeats = profile.Item7; autoAlternate = name is "Eletrônica" or "Funk / pista" or "15 anos"; autoMove = true; autoChangeMove = true;
        autoFastShapes = name is "Eletrônica" or "Funk / pista" or "Pop rock";
        for (int i = 0; i < autoBanks.Length; i++)
        {
            // Enables banks 0–2 and disables "others". Moving heads and others get effect "Fixo"
            // at level 75.
            autoBanks[i].Enabled = i is not 3;
            autoBanks[i].Colors = true;
            autoBanks[i].Strobe = false;
            autoBanks[i].Level = i == 2 ? profile.Item11 : i == 1 ? profile.Item10 : 75;
            autoBanks[i].Fx = i == 2 ? profile.Item9 : i == 1 ? profile.Item8 : "Fixo";
        }
        // The PAR bank copies the global timing, so after a preset it moves in step with the other
        // banks.
        autoBanks[2].Palette = "Global";
        autoBanks[2].ColorBeats = autoColorBeats; autoBanks[2].FxBeats = autoFxBeats; autoBanks[2].Fade = autoFade;
    }
    /// <summary>
    /// The beat comes from autoClock time × BPM / 60, passed through AudioAutoBeat. For example, 30
    /// s at 120 BPM gives 60 beats before that step.
    /// </summary>
    void RenderAuto(byte[] frame)
    {
        TimeSpan age = autoClock.Elapsed;
        double seconds = age.TotalSeconds;
        double beat = AudioAutoBeat(seconds * autoBpm / 60);
        // The position measured in movement cycles of autoMoveBeats beats each.
        double moveBeat = beat / autoMoveBeats;
        var bands = CurrentBands();
        bool sound = audioInput is not null;
        // Without audio input, reactive is 0, so every band term below drops out and the factors
        // become 1.
        double reactive = sound ? audioBandAmount / 100 : 0;
        // Sorting by Address gives each fixture a stable index within its family, which drives
        // alternation, chase order and phase offsets.
        var fixtures = show.Fixtures.Where(f => { var bank = autoBanks[AutoKind(f)]; return bank.Enabled && AutoGroupMatch(f, bank); }).OrderBy(f => f.Address).ToArray();
        // The per-family totals are only ever taken for families that have at least one fixture,
        // so the chase modulo below never divides by zero.
        var total = new int[autoBanks.Length]; foreach (var item in fixtures) total[AutoKind(item)]++;
        var order = new int[autoBanks.Length];
        foreach (var fixture in fixtures)
        {
            // i is this fixture's position among the enabled fixtures of its own family.
            int kind = AutoKind(fixture); int i = order[kind]++;
            var bank = autoBanks[kind];
            string[] palette = AutoPalettes[kind == 2 && bank.Palette != "Global" ? bank.Palette : autoPalette];
            double palettePosition = beat / (kind == 2 ? bank.ColorBeats : autoColorBeats);
            double fxPosition = beat / (kind == 2 ? bank.FxBeats : autoFxBeats);
            double fadeAmount = kind == 2 ? bank.Fade : autoFade;
            // Example with 3 colours, position 7.4, fade 100 and no alternation: current is 7 % 3
            // = 1 and previous is 0. The blend is 0.4, becomes 0.8 at fade 50, and is 1 at fade 0,
            // which switches instantly.
            int current = ((int)Math.Floor(palettePosition) + (autoAlternate ? i : 0)) % palette.Length;
            int previous = (current + palette.Length - 1) % palette.Length;
            double blend = fadeAmount <= 0 ? 1 : Math.Clamp((palettePosition - Math.Floor(palettePosition)) / (fadeAmount / 100), 0, 1);
            if (bank.Colors)
            {
                var from = ColorFrom(palette[previous]); var to = ColorFrom(palette[current]);
                int r = (int)(from.R + (to.R - from.R) * blend), g = (int)(from.G + (to.G - from.G) * blend), b = (int)(from.B + (to.B - from.B) * blend);
                // A grey result on a fixture with a white channel goes to white only, with the RGB
                // channels at 0.
                bool white = fixture.Roles.Contains("white") && r == g && g == b;
                Color(frame, fixture, white ? 0 : r, white ? 0 : g, white ? 0 : b, white ? r : 0);
                if (autoWheel) Set(frame, fixture, "colorWheel", autoWheelValues[current]);
            }
            if (kind == 0 && autoMove)
            {
                string[] movimentos = autoFastShapes ? MotionEffects : AutoShapes;
                // With automatic changes on, the shape advances every two movement cycles,
                // wrapping through the chosen list.
                string shape = autoChangeMove ? movimentos[(int)(moveBeat / 2) % movimentos.Length] : autoShape;
                // The per-fixture offset is autoPhase converted to radians. For example, with 20°
                // the fixture at i = 3 is shifted by 60°.
                double phase = moveBeat * 2 * Math.PI + i * autoPhase * Math.PI / 180;
                // Stays at 1 without audio. At full reactive weight it becomes 0.65 + 0.35 × band
                // 3.
                double dynamic = 1 - reactive * 0.35 + reactive * 0.35 * bands[3];
                // Full range passes 100 and ignores both the amplitude and the audio scaling.
                RenderMotion(frame, fixture, shape, phase, i, autoFullRange ? 100 : autoAmplitude * dynamic);
            }
            double pulse = fxPosition;
            // Alternar: quatro estilos rotativos bem distintos (a cada quatro ciclos):
            // Pulse, Chase, Onda dimmer e Chase reverso.
            string playing = bank.Fx == "Alternar" ? AutoFxRotation[(int)(fxPosition / 4) % AutoFxRotation.Length] : bank.Fx;
            // Multiplier on the bank level. Chase example with total 4 and pulse 2.3: floor(9.2) %
            // 4 = 1, so fixture 1 is at 1 and the others at 0.05. Chase reverso lights 4 - 1 - 1 =
            // 2 instead. Fixo, Blinder and any unmatched name give 1.
            double effect = playing switch
            {
                "Pulse" => 0.2 + 0.8 * (0.5 + 0.5 * Math.Sin(pulse * 2 * Math.PI)),
                "Chase" => i == (int)Math.Floor(pulse * total[kind]) % total[kind] ? 1 : 0.05,
                "Onda dimmer" => 0.1 + 0.9 * (0.5 + 0.5 * Math.Sin(pulse * 2 * Math.PI + i * 0.9)),
                "Chase reverso" => i == total[kind] - 1 - (int)Math.Floor(pulse * total[kind]) % total[kind] ? 1 : 0.05,
                "Alternado" => (i + (int)Math.Floor(pulse * 2)) % 2 == 0 ? 1 : 0.05,
                "Respiração" => 0.1 + 0.9 * (0.5 - 0.5 * Math.Cos(pulse * 2 * Math.PI)),
                "Blackout" => 0,
                _ => 1
            };
            // On this exact 7-channel PAR layout, macro and strobe are held at 0 on every frame so
            // only the dimmer and RGB values drive the output.
            if (kind == 2 && fixture.Profile == "PAR LED RGB 7CH" &&
                fixture.Roles.SequenceEqual(["dimmer", "red", "green", "blue", "strobe", "macro", "effectSpeed"]))
            { Set(frame, fixture, "macro", 0); Set(frame, fixture, "strobe", 0); }
            // Blinder overwrites the palette colour written above with full white.
            if (playing == "Blinder")
            {
                bool white = fixture.Roles.Contains("white");
                Color(frame, fixture, white ? 0 : 255, white ? 0 : 255, white ? 0 : 255, white ? 255 : 0);
            }
            // The bank is dark for the second half of each strobe period. At 2 Hz that is 0.25 s
            // out of every 0.5 s, timed from autoClock.
            if (bank.Strobe && (age.TotalSeconds * autoStrobeHz % 1) >= 0.5) effect = 0;
            // PAR intensity follows bands 2 and 4, and atomic intensity follows band 1, each
            // weighted by the reactive amount.
            if (kind == 2) effect *= 1 - reactive * 0.35 + reactive * (0.2 * bands[2] + 0.15 * bands[4]);
            if (kind == 1) effect *= 1 - reactive * 0.25 + reactive * 0.25 * bands[1];
            // For example, effect 0.5 with bank level 80 and master 100 gives 0.4, which becomes
            // round(255 × 0.4) = 102.
            double level = effect * bank.Level / 100 * autoMaster / 100;
            // Atomic39 fixtures get per-segment rendering in place of a single intensity value.
            if (kind == 1 && IsAtomic39(fixture))
                RenderAtomicSegments(frame, fixture, i, beat, palette, current, level, bands, sound, bank.Colors);
            else Intensity(frame, fixture, (int)Math.Round(255 * level));
        }
        // Runs after every fixture has been written, so it can override values set above.
        ApplyRecMusic(frame, beat, bands);
        UpdateAutoState();
    }

    string DetectorCatalogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelraRen", "detected-fixtures.json");

    /// <summary>
    /// An entry is skipped if its key is blank, it has no roles or more than 512, any role is
    /// blank, or its key already exists in Profiles.All. Any exception is shown in a message box,
    /// and entries added before it stay loaded.
    /// </summary>
    void LoadDetectedProfiles()
    {
        try
        {
            if (!File.Exists(DetectorCatalogPath)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(DetectorCatalogPath));
            if (loaded is null) return;
            foreach (var item in loaded)
                if (!string.IsNullOrWhiteSpace(item.Key) && item.Value is { Length: > 0 and <= 512 }
                    && item.Value.All(role => !string.IsNullOrWhiteSpace(role))
                    && !Profiles.All.ContainsKey(item.Key))
                {
                    detectedProfiles[item.Key] = item.Value;
                    Profiles.All[item.Key] = item.Value;
                }
        }
        catch (Exception ex) { MessageBox.Show("Catálogo personalizado: " + ex.Message); }
    }

    void SaveDetectedProfile(string key, string[] roles)
    {
        // The name check ignores case, so a name differing only in letter case from an existing
        // profile is rejected.
        if (Profiles.All.Keys.Any(existing => string.Equals(existing, key, StringComparison.OrdinalIgnoreCase)))
            throw new Exception("Já existe uma personalidade com esse nome. Escolha outro nome.");
        // A new case-insensitive copy is built, so detectedProfiles and Profiles.All change only
        // after the file has been written.
        var next = new Dictionary<string, string[]>(detectedProfiles, StringComparer.OrdinalIgnoreCase) { [key] = roles };
        string path = DetectorCatalogPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text is written to a .tmp file first. The move then replaces the catalogue only once
        // the full text is on disk.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(next, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
        detectedProfiles = next;
        Profiles.All[key] = roles;
    }
}
