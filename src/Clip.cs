/*
 * Plain data classes whose properties have defaults and no logic of their own. Clip holds timing,
 * shape, color-list and attribute-dictionary settings for one clip. SceneMarker holds a named time
 * span and only formats itself.
 */
namespace WelraRen;
public class Clip
{
    public string Name { get; set; } = "Círculo";
    public string Track { get; set; } = "Moving";
    public string Group { get; set; } = "Todos";
    public string Section { get; set; } = "";
    public double Duration { get; set; } = 8;
    public double Cycle { get; set; } = 8;
    public double Amplitude { get; set; } = 70;
    public double Phase { get; set; } = 45;
    public PixelPattern? Pixel { get; set; }
    public bool SmoothSample { get; set; }
    public bool ColorsBeforeEffect { get; set; }
    public bool ColorLayer { get; set; }
    public double SourceOffset { get; set; }
    public double PhaseOffset { get; set; }
    public int ChaseOffset { get; set; }
    public Guid? FixtureId { get; set; }
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }
    public List<ColorPart> Colors { get; set; } = new();
    public string DisplayColor { get; set; } = "";
    public Dictionary<string,int> Attributes { get; set; } = new();
    public double Start { get; set; }
}
public class SceneMarker
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Name { get; set; } = "Cena";
    /// <summary>
    /// Shows both times with one decimal in the current culture, e.g. Start 2 and End 10.26 with
    /// the default name give "Cena (2.0–10.3s)".
    /// </summary>
    public override string ToString()=>$"{Name} ({Start:0.0}–{End:0.0}s)";
}
