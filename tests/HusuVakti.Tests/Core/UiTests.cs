/*
 * Tests app links: UygulamaBaglantisi.Coz parses a link into a target or null, and KisayolYolu.Yol
 * turns that target into a navigation route using the last-read and verse-of-the-day positions.
 * The file also checks window placement inside a work area and the background image chosen from
 * the active prayer period.
 */
using HusuVakti.Core.Models;
using HusuVakti.Core.Ui;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.Tests;

public class UiTests
{
    // Link → route, as KisayolYonlendirici joins Coz and KisayolYolu (last read 18:5, verse of the day 2:255).
    [Theory]
    [InlineData("husuvakti://kuran?sure=2&ayet=255", "kuran?sure=2&ayet=255")]
    [InlineData("husuvakti://kuran?sure=36", "kuran?sure=36&ayet=1")]
    [InlineData("husuvakti://kuran?sayfa=604&sure=1&sure=3", "kuran?sure=3&ayet=1&sayfa=604")]
    [InlineData("husuvakti://kuran?sure=200&ayet=3", "kuran")]
    [InlineData("husuvakti://kuran?ayet=5&sayfa=605&sure=+2", "kuran")]
    [InlineData("husuvakti://kuran?devam=1", "kuran?sure=18&ayet=5")]
    [InlineData("husuvakti://kuran?devam=1&sure=3", "kuran?sure=3&ayet=1")]
    [InlineData("husuvakti://kuran?devam=10", "kuran")]
    [InlineData("husuvakti://gunun-ayeti", "kuran?sure=2&ayet=255")]
    [InlineData(" HUSUVAKTI://Vakitler/ ", "//MainPage")]
    [InlineData("husuvakti:zikirmatik", "zikirler")]
    public void DeepLink_ToRoute(string baglanti, string rota)
    {
        // A sura alone defaults to verse 1, and a repeated sure keeps the last value. An
        // out-of-range sura or page, or a signed number, drops back to plain "kuran". devam=1 uses
        // the last read position unless a sura is given. The scheme and host ignore case and
        // surrounding spaces.
        var hedef = UygulamaBaglantisi.Coz(baglanti);
        Assert.NotNull(hedef);
        Assert.Equal(rota, KisayolYolu.Yol(hedef, (18, 5), (2, 255)));
    }

    /// <summary>
    /// Rejected inputs: null, another scheme, an unknown host, an extra path segment, a path under
    /// kuran, and no scheme at all.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("https://kuran?sure=2")]
    [InlineData("husuvakti://bilinmeyen")]
    [InlineData("husuvakti://vakitler/fazla")]
    [InlineData("husuvakti://kuran/vaka")]
    [InlineData("kuran?sure=2&ayet=255")]
    public void DeepLink_BadInput_GivesNull(string? baglanti) => Assert.Null(UygulamaBaglantisi.Coz(baglanti));

    [Fact]
    public void DeepLink_TooLong_GivesNull() =>
        Assert.Null(UygulamaBaglantisi.Coz("husuvakti://kuran?sure=2&x=" + new string('a', 490)));

    /// <summary>
    /// A shortcut gets a position only when one exists and the sura is valid; 114:6 passes, while
    /// 115 and a never-read state fall back to "kuran".
    /// </summary>
    [Theory]
    [InlineData(KisayolTuru.KuranaDevam, null, "kuran")]     // never read
    [InlineData(KisayolTuru.GununAyeti, 115, "kuran")]       // no such surah
    [InlineData(KisayolTuru.GununAyeti, 114, "kuran?sure=114&ayet=6")]
    public void ShortcutRoute_PositionedOnlyForAValidVerse(KisayolTuru tur, int? sure, string rota)
    {
        (int, int)? konum = sure is { } s ? (s, 6) : null;
        Assert.Equal(rota, KisayolYolu.Yol(new KisayolHedefi(tur, null), konum, konum));
    }

    // Work area x 100–2020, y 50–1130; window 300×200; snap threshold 20.
    [Theory]
    [InlineData(500, 400, false, 500, 400)]
    [InlineData(5000, -70, false, 1720, 50)]
    [InlineData(115, 400, true, 100, 400)]      // near the left edge
    [InlineData(1705, 925, true, 1720, 930)]    // near the right and bottom edges
    public void WindowPosition_ClampedAndSnappedToWorkArea(int x, int y, bool snap, int bx, int by)
    {
        // Clamping keeps the window in x 100–1720 and y 50–930, so (5000, −70) becomes (1720, 50).
        // Snapping pulls 115 to the left edge 100. It pulls 1705 to 1720 because its right side at
        // 2005 lies 15 from 2020, and 925 to 930 because 1125 lies 5 from 1130.
        var sonuc = snap
            ? PencereKonum.SnapVeKistir(x, y, 300, 200, 100, 50, 1920, 1080, 20)
            : PencereKonum.Kistir(x, y, 300, 200, 100, 50, 1920, 1080);
        Assert.Equal((bx, by), sonuc);
    }

    /// <summary>
    /// A window wider and taller than the area is placed at the area's top-left corner.
    /// </summary>
    [Fact]
    public void WindowPosition_LargerThanArea_AlignsTopLeft() =>
        Assert.Equal((100, 50), PencereKonum.Kistir(900, 900, 3000, 2000, 100, 50, 1920, 1080));

    [Theory]
    [InlineData("03:00", "yatsi_medine_gece.jpg")]    // before İmsak nothing is active: night image
    [InlineData("14:00", "ogle_aksa_gunduz.jpg")]
    public void Background_ByTimeOfDay(string yerel, string gorsel)
    {
        // The image comes from the active period of the computed status.
        var durum = VakitDurumHesaplayici.Hesapla(Fixtures.IstanbulGunu, Fixtures.ErtesiImsak, Fixtures.Istanbul, Fixtures.IstanbulAt(yerel));
        Assert.Equal(gorsel, ArkaplanEslemesi.GorselAdi(ArkaplanEslemesi.AktifPeriyot(durum)));
    }
}
