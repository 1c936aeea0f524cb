/*
 * Tests build PixelPattern instances of a given size to check Valid's limits and Lit's reading of
 * row strings, then FixtureLibrary's renaming of profile names.
 */
using WelraRen;
using Xunit;

namespace WelraRen.Tests;

public class PixelAndLibraryTests
{
    /// <summary>
    /// Each fixture gets a fresh Guid, so ids are unique unless a test overwrites one; every row
    /// repeats the same string.
    /// </summary>
    static PixelPattern Pattern(int fixtures, int columns, bool whiteRows, int rows, string row = "01") => new()
    {
        Fixtures = Enumerable.Range(0, fixtures).Select(_ => Guid.NewGuid()).ToArray(), Columns = columns,
        WhiteRows = whiteRows, Pixels = Enumerable.Repeat(row, rows).ToArray()
    };

    [Fact]
    public void ValidNeedsCeilFixturesOverColumnsRowsDoubledByWhiteRows()
    {
        // Ten fixtures over three columns need ceil(10/3) = 4 rows, and WhiteRows doubles that to
        // 8.
        Assert.True(Pattern(10, 3, false, 4).Valid());
        Assert.True(Pattern(10, 3, true, 8).Valid());
        Assert.False(Pattern(10, 3, true, 4).Valid());
        // One row matches ceil(2/3), yet the pattern is rejected because its 3 columns exceed its
        // 2 fixtures.
        Assert.False(Pattern(2, 3, false, 1).Valid());
        Assert.False(Pattern(1, 1, false, 1, "012").Valid());
        Assert.False(Pattern(1, 1, false, 1, "").Valid());
        // 65 fixtures are rejected even with a matching 65 rows.
        Assert.False(Pattern(65, 1, false, 65).Valid());
        var p = Pattern(2, 1, false, 2); p.Fixtures[1] = p.Fixtures[0];
        Assert.False(p.Valid());
        p = Pattern(1, 1, false, 1); p.Speed = double.NaN;
        Assert.False(p.Valid());
        p.Speed = 31;
        Assert.False(p.Valid());
    }

    [Fact]
    public void LitReadsStaticRowsAndScrollsOverLengthPlusColumnsTimesEight()
    {
        var p = Pattern(2, 2, false, 1, "0000100000000000");
        Assert.True(p.Lit(4, 0, 0));
        Assert.False(p.Lit(4, 1, 0));
        // Index 16 is past the end of the 16-character row and reads as unlit.
        Assert.False(p.Lit(16, 0, 0));
        p.Scroll = true;
        Assert.True(p.Lit(5, 0, 3));
        Assert.False(p.Lit(4, 0, 3));
        Assert.True(p.Lit(20, 0, -5));
        p.Reverse = true;
        Assert.True(p.Lit(3, 0, 3));
    }

    [Fact]
    public void LibraryMapsLegacyProfilesAndFamilyDropsTheLastWord()
    {
        // Legacy names match without regard to case and map to current profile names; a name with
        // no mapping comes back unchanged.
        Assert.Equal("Taltador Moving sem borda 12CH", FixtureLibrary.NormalizeProfile("moving SEM borda 12ch"));
        Assert.Equal("Par LED 7CH", FixtureLibrary.NormalizeProfile("Par LED 7CH"));
        var fixtures = new[] { new Fixture { Profile = "Taltador Atomic 32CH" }, new Fixture { Profile = "Par LED 7CH" } };
        // Migrate rewrites each fixture's Profile in place.
        FixtureLibrary.Migrate(fixtures);
        Assert.Equal(new[] { "Taltador Atomic ST-8+8 32CH", "Par LED 7CH" }, fixtures.Select(f => f.Profile).ToArray());
        // Family drops the trailing channel word, and a one-word name stays as it is.
        Assert.Equal("Taltador Atomic", FixtureLibrary.Family("Atomic ST-8+8 9CH"));
        Assert.Equal("Par LED", FixtureLibrary.Family("Par LED 7CH"));
        Assert.Equal("Solo", FixtureLibrary.Family("Solo"));
    }
}
