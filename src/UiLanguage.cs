/*
 * Supplies translated UI strings. Initialize reads pipe-separated rows from an embedded resource,
 * each with a language code, a display name and one translation per entry of Keys, then settles
 * the active Code. T looks up text by key. Choose lets the user switch language and saves the
 * choice to a per-user file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelraRen;

internal static class UiLanguage
{
    /// <summary>
    /// Position matters: the translation of Keys[k] sits in column k+2 of each row.
    /// </summary>
    private static readonly string[] Keys =
    ["SALVAR SHOW", "ABRIR SHOW", "IDIOMA", "CALIBRAÇÃO", "AUTOMÁTICO", "CANAIS",
     "PALCO 3D", "SAMPLES", "MINHA LICENÇA", "ALTERAR PLANO", "RENOVAR", "FECHAR",
     "Usuário", "Plano", "dias restantes", "Licença ativa"];
    private static readonly Dictionary<string, string[]> Rows = new(StringComparer.OrdinalIgnoreCase);
    private static string Pref => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "WelraRen", "language.txt");
    public static string Code { get; private set; } = "pt-BR";

    public static void Initialize(string[] args)
    {
        using var stream = typeof(UiLanguage).Assembly.GetManifestResourceStream("WN.Languages.tsv")!;
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var p = line.Split('|');
            // Lines with the wrong field count are ignored, and a repeated code replaces the
            // earlier row.
            if (p.Length == Keys.Length + 2) Rows[p[0]] = p;
        }
        string? option = args.FirstOrDefault(a => a.StartsWith("--lang=",
            StringComparison.OrdinalIgnoreCase));
        // Priority order: the --lang= argument (the text after its 7-character prefix), then the
        // per-user file, then WNLanguage.txt beside the executable, then the OS UI culture.
        string? requested = option?[7..] ?? ReadPreference(Pref) ??
            ReadPreference(Path.Combine(AppContext.BaseDirectory, "WNLanguage.txt")) ??
            CultureInfo.CurrentUICulture.Name;
        Code = Resolve(requested);
        // Only a command-line choice is saved, so a culture-based pick is worked out again on each
        // start.
        if (option != null) Save(Code);
    }

    internal static string? ReadPreference(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    /// <summary>
    /// Examples: an exact row match returns that row's own code. "zh-TW" gives zh-Hant and "zh-CN"
    /// gives zh-Hans, with no check against Rows. "no-NO" gives nb. "fr-CA" gives fr when a fr row
    /// exists. Anything else falls back to pt-BR.
    /// </summary>
    private static string Resolve(string code)
    {
        if (Rows.ContainsKey(code)) return Rows[code][0];
        if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return
            code.Contains("TW", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("HK", StringComparison.OrdinalIgnoreCase) ||
            code.Contains("MO", StringComparison.OrdinalIgnoreCase) ? "zh-Hant" : "zh-Hans";
        string neutral = code.Split('-')[0];
        if (neutral == "no") return "nb";
        return Rows.ContainsKey(neutral) ? neutral : "pt-BR";
    }

    private static void Save(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Pref)!);
        File.WriteAllText(Pref, code);
    }

    public static string T(string key)
    {
        int k = Array.IndexOf(Keys, key);
        // Unknown keys, or a Code with no loaded row, return the key itself.
        return k < 0 || !Rows.TryGetValue(Code, out var r) ? key : r[k + 2];
    }

    public static void Choose(Window owner, Action refresh)
    {
        var win = new Window { Owner = owner, Title = "Language / Idioma", Width = 420,
            Height = 240, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var sp = new StackPanel { Margin = new Thickness(16) }; win.Content = sp;
        sp.Children.Add(new TextBlock { Text = "Language / Idioma / Sprache / 言語",
            Margin = new Thickness(0, 0, 0, 12) });
        // Items pair each code with its display-name column and are sorted by that name.
        var combo = new ComboBox { DisplayMemberPath = "Value", SelectedValuePath = "Key",
            ItemsSource = Rows.OrderBy(r => r.Value[1]).Select(r =>
                new KeyValuePair<string, string>(r.Key, r.Value[1])).ToList(),
            SelectedValue = Code };
        sp.Children.Add(combo);
        var apply = new Button { Content = "OK / Aplicar" }; sp.Children.Add(apply);
        apply.Click += (_, _) =>
        {
            if (combo.SelectedValue is not string code) return;
            // Save runs first, so if writing fails, Code stays unchanged and the error is shown in
            // the dialog.
            try { Save(code); Code = code; refresh(); win.Close(); }
            catch (Exception ex) { MessageBox.Show(win, ex.Message); }
        };
        win.ShowDialog();
    }
}
