/*
 * Tests cover language selection and translation in UiLanguage, signing and checking of license
 * tokens in LicenseProtocol, and a JSON round trip of a fresh Show.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WelraRen;
using ZenroNix;
using Xunit;

namespace WelraRen.Tests;

public class StartupTests
{
    [Fact]
    public void LanguageTableResolvesCodesAndFallsBackToTheKey()
    {
        // UiLanguage saves a --lang choice under LocalApplicationData, which follows XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        // The code is matched without regard to case, so EN selects en.
        UiLanguage.Initialize(["--lang=EN"]);
        Assert.Equal("en", UiLanguage.Code);
        Assert.Equal("SAVE SHOW", UiLanguage.T("SALVAR SHOW"));
        // A key with no translation comes back unchanged.
        Assert.Equal("LIVE", UiLanguage.T("LIVE"));
        // With no argument, the choice saved by the previous call stays in force.
        UiLanguage.Initialize([]);
        Assert.Equal("en", UiLanguage.Code);
        // Regional codes reduce to their base language, Chinese splits by script, Norwegian maps
        // to nb, and French, which has no table, falls back to pt-BR.
        foreach (var (asked, code) in new[] { ("en-GB", "en"), ("fr-FR", "pt-BR"), ("zh-TW", "zh-Hant"), ("zh-CN", "zh-Hans"), ("no", "nb") })
        {
            UiLanguage.Initialize(["--lang=" + asked]);
            Assert.Equal(code, UiLanguage.Code);
        }
        Assert.Equal("FECHAR", UiLanguage.T("FECHAR"));
    }

    [Fact]
    public void LicenseTokensDecodeOnlyWhenSignedAndWellFormed()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        string machine = new('A', 64), id = Guid.NewGuid().ToString();
        var good = new LicenseData(LicenseProtocol.Product, id, machine, "Cliente", 1000, 1000 + LicenseProtocol.MonthlySeconds);
        Assert.Equal(good, LicenseProtocol.Decode(LicenseProtocol.Encode(good, key), key));
        // An oversized or malformed token fails with FormatException, while one signed with
        // another key fails with CryptographicException.
        Assert.Throws<FormatException>(() => LicenseProtocol.Decode(new string('A', 16385), key));
        Assert.Throws<FormatException>(() => LicenseProtocol.Decode("abc", key));
        Assert.Throws<CryptographicException>(() => LicenseProtocol.Decode(LicenseProtocol.Encode(good, other), key));
        // Each variant breaks one rule: wrong product, non-Guid id, zero issue time, wildcard
        // machine on a customer license, or expiry one second past the monthly term.
        foreach (var bad in new[] { good with { Product = "Outro" }, good with { Id = "x" }, good with { Issued = 0, Expires = LicenseProtocol.MonthlySeconds },
            good with { Machine = "*" }, good with { Expires = good.Expires + 1 } })
            Assert.Throws<FormatException>(() => LicenseProtocol.Decode(LicenseProtocol.Encode(bad, key), key));
        // A master license pairs the wildcard machine with the Creator customer and expiry 0;
        // changing only the customer removes master status.
        var master = new LicenseData(LicenseProtocol.Product, id, "*", LicenseProtocol.Creator, 1000, 0);
        Assert.True(LicenseProtocol.IsMaster(LicenseProtocol.Decode(LicenseProtocol.Encode(master, key), key)));
        Assert.False(LicenseProtocol.IsMaster(master with { Customer = "Cliente" }));
    }

    [Fact]
    public void FreshShowSavesAndOpensWithItsLists()
    {
        // A new Show must survive serialization with empty lists, a 512-slot frame and its default
        // timeline name.
        var opened = JsonSerializer.Deserialize<Show>(JsonSerializer.Serialize(new Show()))!;
        Assert.Empty(opened.Markers);
        Assert.Empty(opened.OtherTimelines);
        Assert.Equal(512, opened.Frame.Length);
        Assert.Equal("Timeline", opened.TimelineName);
    }
}
