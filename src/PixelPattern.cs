/*
 * Describes a pattern laid over a grid of fixtures, Columns wide, with each grid cell eight pixels
 * across. The pixel table holds one '0'/'1' string per fixture row, or two per row when WhiteRows
 * is set. Valid checks the counts and ranges the table must meet. Lit reports whether a pixel is
 * on at a given time, optionally scrolling the row text.
 */
using System;
using System.Linq;

namespace WelraRen;

public class PixelPattern
{
    public Guid[] Fixtures { get; set; } = [];
    public int Columns { get; set; } = 1;
    public bool WhiteRows { get; set; } = true;
    public bool Scroll { get; set; }
    public bool Reverse { get; set; }
    public string[] Pixels { get; set; } = [];
    public int Red { get; set; }
    public int Green { get; set; } = 200;
    public int Blue { get; set; } = 255;
    public int Level { get; set; } = 128;
    public double Speed { get; set; } = 5;

    /// <summary>
    /// Clones both arrays so that editing the copy never changes the original's arrays.
    /// </summary>
    public PixelPattern Copy() => new()
    {
        Fixtures = (Guid[])Fixtures.Clone(), Columns = Columns, WhiteRows = WhiteRows,
        Scroll = Scroll, Reverse = Reverse,
        Pixels = (string[])Pixels.Clone(), Red = Red, Green = Green, Blue = Blue,
        Level = Level, Speed = Speed
    };

    /// <summary>
    /// The expected string count is ceil(fixtures / Columns), doubled for WhiteRows. For example,
    /// 10 fixtures in 3 columns give 4 rows, so 8 strings.
    /// </summary>
    public bool Valid() => Fixtures is { Length: > 0 and <= 64 } &&
        Fixtures.Distinct().Count() == Fixtures.Length && Columns is >= 1 and <= 8 &&
        Columns <= Fixtures.Length && Pixels is not null &&
        Pixels.Length == (Fixtures.Length + Columns - 1) / Columns * (WhiteRows ? 2 : 1) &&
        Pixels.All(s => s is { Length: > 0 and <= 4096 } && s.All(ch => ch is '0' or '1')) &&
        double.IsFinite(Speed) && Speed is >= 1 and <= 30 &&
        new[] { Red, Green, Blue, Level }.All(v => v is >= 0 and <= 255);

    public bool Lit(int x, int y, double seconds)
    {
        if (y < 0 || y >= Pixels.Length) return false;
        var row = Pixels[y]; int stride = Columns * 8; int source = x;
        if (Scroll)
        {
            // Example with a 16-character row and Columns 1: stride is 8 and cycle is 24. At Speed
            // 5 after 2 s, travel is 10, so forward reads character x+2 and Reverse reads x+6. At
            // travel 0, forward reads x-8, so the row starts fully off the grid.
            int cycle = row.Length + stride;
            int travel = (int)(Math.Max(0, seconds) * Speed % cycle);
            source = Reverse ? x + row.Length - travel : x + travel - stride;
        }
        return source >= 0 && source < row.Length && row[source] == '1';
    }
}
