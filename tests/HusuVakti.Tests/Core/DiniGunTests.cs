using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.Tests;

public class DiniGunTests
{
    private const string Takvim = """
        {"kaynak":"Diyanet","indirmeTarihi":"2026-01-02","gunler":[
          {"yil":2026,"ad":"RAMAZAN BAYRAMI (1. Gün)","miladi":"2026-03-20","hicri":"1 ŞEVVAL 1447","haftaGunu":"CUMA"},
          {"yil":2026,"ad":"RAMAZAN BAŞLANGICI","miladi":"2026-02-19","hicri":"1 RAMAZAN 1447"},
          {"yil":2026,"ad":" KADİR GECESİ ","miladi":"2026-03-16"},
          {"yil":2026,"ad":"RAMAZAN BAYRAMI (2. Gün)","miladi":"2026-03-21"},
          {"yil":2026,"ad":"AREFE","miladi":"2026-05-26"},
          {"yil":2026,"ad":"KURBAN BAYRAMI (1. Gün)","miladi":"2026-05-26"}]}
        """;

    private static DiniGunListesi Liste()
    {
        var okunan = DiniGunListesi.Oku(Takvim);
        Assert.True(okunan.Basarili, okunan.Hata);
        return okunan.Liste;
    }

    [Fact]
    public void HijriToGregorian_RoundTripsWithHijriCalendar()
    {
        var miladi = HicriCevirici.MiladiyeCevir(1447, 9, 1);

        Assert.Equal(Fixtures.Day("2026-02-18"), miladi);
        Assert.Equal("1 Ramazan 1447", HicriTakvim.Cevir(miladi!.Value)!.Metin);
    }

    [Theory]
    [InlineData(1447, 8, 30)]    // Şaban 1447 has 29 days in Umm al-Qura
    [InlineData(1447, 13, 1)]
    [InlineData(1447, 9, 0)]
    [InlineData(1600, 1, 1)]     // outside the table
    public void HijriToGregorian_InvalidDate_GivesNull(int yil, int ay, int gun) =>
        Assert.Null(HicriCevirici.MiladiyeCevir(yil, ay, gun));

    [Fact]
    public void List_ReadsDaysSortedByDate()
    {
        var liste = Liste();

        Assert.Equal(6, liste.Gunler.Count);
        Assert.Equal(liste.Gunler.OrderBy(g => g.Miladi), liste.Gunler);
        Assert.Equal(("Diyanet", "Ramazan Bayramı (1. Gün)", "Cuma"),
            (liste.Kaynak, liste.Gunler[2].GosterimAdi, liste.Gunler[2].GosterimHaftaGunu));
    }

    [Theory]
    [InlineData("2026-03-15T12:00:00Z", "2026-03-16", 1)]
    [InlineData("2026-03-19T22:30:00Z", "2026-03-20", 0)]   // already the 20th in Istanbul
    [InlineData("2026-05-27T00:00:00Z", null, 0)]
    public void List_NextDay_CountsDaysInTheClocksZone(string utc, string? gun, int kalan)
    {
        var s = Liste().Siradaki(Fixtures.Clock(Fixtures.Instant(utc)));

        Assert.Equal(gun is null ? null : Fixtures.Day(gun), s?.Gun.Miladi);
        if (s is not null) Assert.Equal((kalan, kalan == 0), (s.KalanGun, s.Bugun));
    }

    [Theory]
    [InlineData("", "boş")]
    [InlineData("{", "bozuk")]
    [InlineData("""{"gunlerX":[]}""", "'gunler'")]
    [InlineData("""{"gunler":[{"yil":2026,"ad":"AREFE","miladi":"2026-02-30"}]}""", "geçersiz tarih")]
    [InlineData("""{"gunler":[{"yil":2026,"ad":"AREFE","miladi":null}]}""", "geçersiz tarih")]
    [InlineData("""{"gunler":[{"yil":2026,"ad":"AREFE","miladi":"2026-05-26"},{"yil":2026,"ad":"  ","miladi":"2026-05-27"}]}""", "boş gün adı")]
    [InlineData("""{"gunler":[{"ad":"AREFE","miladi":"2026-05-26"}]}""", "bozuk")]
    public void List_BadFile_GivesEmptyListWithMessage(string json, string mesaj)
    {
        var okunan = DiniGunListesi.Oku(json);

        Assert.Same(DiniGunListesi.Bos, okunan.Liste);
        Assert.Contains(mesaj, okunan.Hata);
    }

    [Theory]
    [InlineData("2026-03-20", "Ramazan Bayramı")]            // a Friday: the listed day replaces Cuma
    [InlineData("2026-03-16", "Kadir Gecesi")]               // name stored with spaces
    [InlineData("2026-05-26", "Arefe · Kurban Bayramı")]     // two on one date
    [InlineData("2026-03-13", "Cuma")]
    [InlineData("2026-03-21", null)]                         // later bayram days have no greeting
    public void Greeting_OfTheDay(string gun, string? baslik) =>
        Assert.Equal(baslik, TebrikPlani.GununTebrigi(Fixtures.Day(gun), Liste())?.Baslik);

    [Theory]
    [InlineData(false, "10:00", false, false, null, TebrikEylemi.Yok)]
    [InlineData(true, "10:00", true, false, null, TebrikEylemi.Yok)]              // already shown today
    [InlineData(true, "08:59", false, false, null, TebrikEylemi.Yok)]
    [InlineData(true, "09:00", false, false, null, TebrikEylemi.SimdiGoster)]
    [InlineData(true, "10:00", false, true, true, TebrikEylemi.SimdiGoster)]      // planned, still pending
    [InlineData(true, "10:00", false, true, false, TebrikEylemi.TeslimEdildiSay)]
    [InlineData(true, "10:00", false, true, null, TebrikEylemi.Yok)]
    public void Greeting_Decision(bool var, string simdi, bool damgaBugun, bool planlandi, bool? bekleyende, TebrikEylemi beklenen)
    {
        var bugun = Fixtures.Day("2026-03-20");
        var tebrik = var ? new Tebrik(bugun, "Cuma", "Cumanız mübarek olsun") : null;
        DateOnly? damga = damgaBugun ? bugun : bugun.AddDays(-1);

        Assert.Equal(beklenen, TebrikKarari.Karar(tebrik, bugun, Fixtures.Time(simdi), damga, planlandi, bekleyende));
    }
}
