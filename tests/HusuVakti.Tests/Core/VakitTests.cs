/*
 * Fixtures gives the tests a time zone, a reference day of prayer times and a fixed clock, and the
 * VakitTests check prayer-time logic against them. The tests cover offline time calculation by
 * coordinates, next-prayer status and row states, countdown levels, summaries built from a stored
 * record, and remaining-time text. They also cover the widget record file and Hijri conversion.
 * The clock always returns one UTC instant, which DilimliSaat reads in the given zone.
 */
using System.Globalization;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.Tests;

/// <summary>Shared fixtures for the Core tests: Istanbul's zone, a day of its times and a fixed clock.</summary>
internal static class Fixtures
{
    public static readonly TimeZoneInfo Istanbul = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
    public static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    /// <summary>Diyanet's Istanbul times for 2026-03-15 (a Sunday, 26 Ramadan 1447); next İmsak 05:43.</summary>
    public static readonly GunlukVakitler IstanbulGunu = new(Day("2026-03-15"),
        Time("05:45"), Time("07:09"), Time("13:18"), Time("16:39"), Time("19:18"), Time("20:37"));
    /// <summary>
    /// Used as the next prayer once the day's Yatsı has passed.
    /// </summary>
    public static readonly TimeOnly ErtesiImsak = Time("05:43");

    public static DateOnly Day(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Times must be two-digit 24-hour "HH:mm".
    /// </summary>
    public static TimeOnly Time(string s) => TimeOnly.ParseExact(s, "HH:mm", CultureInfo.InvariantCulture);
    public static DateTimeOffset Instant(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Istanbul local wall time on 2026-03-15 as an instant (UTC+3).</summary>
    public static DateTimeOffset IstanbulAt(string hhmm) => Instant($"2026-03-15T{hhmm}:00+03:00");

    /// <summary>A fixed UTC clock seen through the core's DilimliSaat, as the app's services build it.</summary>
    public static IClock Clock(DateTimeOffset utc, TimeZoneInfo? zone = null) => new DilimliSaat(new FixedClock(utc), zone ?? Istanbul);

    /// <summary>
    /// Every property returns the instant in UTC, so conversion to local time is left entirely to
    /// DilimliSaat.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset an) : IClock
    {
        public TimeZoneInfo TimeZone => TimeZoneInfo.Utc;
        public DateTimeOffset UtcNow => an.ToUniversalTime();
        public DateTimeOffset LocalNow => an.ToUniversalTime();
    }
}

public class VakitTests
{
    [Fact]
    public void OfflineTimes_Istanbul_MatchDiyanetWithinTwoMinutes()
    {
        // Istanbul's coordinates; each of the six computed times must lie within two minutes of
        // the reference day.
        var v = YerelVakitHesaplayici.Hesapla(Fixtures.Day("2026-03-15"), 41.01, 28.98, Fixtures.Istanbul);

        foreach (var tur in Enum.GetValues<VakitTuru>())
        {
            var fark = Math.Abs((v.Saat(tur).ToTimeSpan() - Fixtures.IstanbulGunu.Saat(tur).ToTimeSpan()).TotalMinutes);
            Assert.True(fark <= 2, $"{tur}: {v.Saat(tur)} vs {Fixtures.IstanbulGunu.Saat(tur)}");
        }
    }

    [Fact]
    public void OfflineTimes_HighLatitudeSummer_CapsImsakAndYatsiInsteadOfFailing()
    {
        // Helsinki at midsummer: the sun never reaches 18° below the horizon, so the night-share cap applies.
        var v = YerelVakitHesaplayici.Hesapla(Fixtures.Day("2026-06-21"), 60.17, 24.94,
            TimeZoneInfo.FindSystemTimeZoneById("Europe/Helsinki"));

        // A five-hour night: imsak is capped at 18/60 of it before sunrise, yatsı at 17/60 after sunset
        // (TimeOnly subtraction runs forward through midnight).
        Assert.InRange((v.Gunes - v.Imsak).TotalMinutes, 80, 105);
        // With a five-hour night the caps come to 300·18/60 = 90 and 300·17/60 = 85 minutes,
        // inside these ranges.
        Assert.InRange((v.Yatsi - v.Aksam).TotalMinutes, 70, 95);
    }

    [Theory]
    [InlineData(91.0, 0.0, typeof(ArgumentOutOfRangeException))]
    [InlineData(78.2, 15.6, typeof(VakitHesaplanamadiException))]   // Svalbard, midnight sun
    public void OfflineTimes_ImpossibleInput_ThrowsItsOwnError(double lat, double lon, Type beklenen)
    {
        // Record.Exception captures the exception so that IsType can check its exact type, not a
        // derived one.
        var ex = Record.Exception(() => YerelVakitHesaplayici.Hesapla(Fixtures.Day("2026-06-21"), lat, lon, TimeZoneInfo.Utc));
        Assert.IsType(beklenen, ex);
    }

    // Row states: x Gecti, A Aktif, S Siradaki, - Gelecek.
    [Theory]
    [InlineData("03:00", VakitTuru.Imsak, false, 165, "S-----")]
    [InlineData("13:18", VakitTuru.Ikindi, false, 201, "xxAS--")]   // exactly at Öğle: Öğle runs
    [InlineData("14:00", VakitTuru.Ikindi, false, 159, "xxAS--")]
    [InlineData("23:00", VakitTuru.Imsak, true, 403, "xxxxxA")]     // after Yatsı: tomorrow's İmsak 05:43
    public void NextPrayer_CountdownAndRowStates(string yerel, VakitTuru siradaki, bool yarin, int kalanDk, string durumlar)
    {
        var s = VakitDurumHesaplayici.Hesapla(Fixtures.IstanbulGunu, Fixtures.ErtesiImsak, Fixtures.Istanbul, Fixtures.IstanbulAt(yerel));

        Assert.Equal(siradaki, s.SiradakiTur);
        Assert.Equal(yarin, s.SiradakiErtesiGununImsagi);
        Assert.Equal(TimeSpan.FromMinutes(kalanDk), s.KalanSure);
        // Mapping each row state to a letter lets all six rows be compared as one string.
        var harf = new Dictionary<VakitDurumu, char>
        { [VakitDurumu.Gecti] = 'x', [VakitDurumu.Aktif] = 'A', [VakitDurumu.Siradaki] = 'S', [VakitDurumu.Gelecek] = '-' };
        Assert.Equal(durumlar, string.Concat(s.Vakitler.Select(r => harf[r.Durum])));
    }

    /// <summary>
    /// Ten minutes (600 s) is still urgent and 601 s is not. Thirty minutes (1800 s) is still
    /// approaching and 1801 s is normal.
    /// </summary>
    [Theory]
    [InlineData(600, GeriSayimSeviyesi.Acil)]
    [InlineData(601, GeriSayimSeviyesi.Yaklasiyor)]
    [InlineData(1800, GeriSayimSeviyesi.Yaklasiyor)]
    [InlineData(1801, GeriSayimSeviyesi.Normal)]
    public void CountdownLevel_ThresholdsInclusiveAt10And30Minutes(int saniye, GeriSayimSeviyesi beklenen) =>
        Assert.Equal(beklenen, VakitDurumHesaplayici.SeviyeBelirle(TimeSpan.FromSeconds(saniye)));

    [Fact]
    public void NextPrayer_TomorrowsImsakAcrossDstChange_UsesTomorrowsOffset()
    {
        // Berlin moves to UTC+2 on 2026-03-29: 23:00 (+1) to 05:00 (+2) is five hours, not six.
        var gun = Fixtures.IstanbulGunu with { Tarih = Fixtures.Day("2026-03-28") };
        // With the Istanbul times moved to the 28th and read in Berlin, every time has passed at
        // 23:00, so the next prayer is tomorrow's 05:00.
        var s = VakitDurumHesaplayici.Hesapla(gun, Fixtures.Time("05:00"), Fixtures.Berlin, Fixtures.Instant("2026-03-28T23:00:00+01:00"));

        Assert.True(s.SiradakiErtesiGununImsagi);
        Assert.Equal(TimeSpan.FromHours(5), s.KalanSure);
    }

    /// <summary>
    /// Builds a stored record of six times, the next imsak, a zone id, a place name, a date and
    /// coordinates. It defaults to Istanbul on the 15th.
    /// </summary>
    private static VakitKaydi Kayit(DateOnly? gun = null, double? lat = 41.01, double? lon = 28.98) => new(
        Fixtures.Time("05:45"), Fixtures.Time("07:09"), Fixtures.Time("13:18"), Fixtures.Time("16:39"),
        Fixtures.Time("19:18"), Fixtures.Time("20:37"), Fixtures.Time("05:43"),
        "Europe/Istanbul", "İstanbul", gun ?? Fixtures.Day("2026-03-15"), lat, lon);

    [Fact]
    public void Summary_FromStoredRecord_GivesNamesTimesAndOneHighlightedRow()
    {
        // At 14:00 the next prayer is İkindi at 16:39, 2 h 39 min away.
        var s = SiradakiVakitHesabi.Hesapla(Kayit(), Fixtures.IstanbulAt("14:00"));

        Assert.Equal(("İkindi", "16:39", "2 sa 39 dk", "İstanbul"), (s.Ad, s.Saat, s.Kalan, s.Konum));
        Assert.Equal(["İmsak", "Güneş", "Öğle", "İkindi", "Akşam", "Yatsı"], s.Vakitler.Select(r => r.Ad));
        Assert.Equal("İkindi", Assert.Single(s.Vakitler, r => r.Siradaki).Ad);
    }

    [Fact]
    public void Summary_AfterYatsi_IsTomorrowsImsakWithNoRowHighlighted()
    {
        var s = SiradakiVakitHesabi.Hesapla(Kayit(), Fixtures.IstanbulAt("23:00"));

        // 23:00 to 05:43 is 6 h 43 min. No row is highlighted because the next prayer is not one
        // of today's six rows.
        Assert.Equal(("İmsak (yarın)", "05:43", "6 sa 43 dk"), (s.Ad, s.Saat, s.Kalan));
        Assert.DoesNotContain(s.Vakitler, r => r.Siradaki);
        var durum = VakitDurumHesaplayici.Hesapla(Fixtures.IstanbulGunu, Fixtures.ErtesiImsak, Fixtures.Istanbul, Fixtures.IstanbulAt("23:00"));
        Assert.Equal("Sıradaki: İmsak (yarın) — 6 sa 43 dk", VakitMetinleri.TrayTooltip(durum));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Summary_RecordOfAnotherDay_RecomputesOnlyWithCoordinates(bool koordinatVar)
    {
        // 22:30 UTC on the 15th is 01:30 on the 16th in Istanbul; the record still holds the 15th.
        var kayit = Kayit(lat: koordinatVar ? 41.01 : null) with { Ogle = Fixtures.Time("12:00") };
        // Öğle is set to 12:00 so a recomputation shows. With coordinates, times for the 16th are
        // computed; without them, the stored 12:00 stays.
        var s = SiradakiVakitHesabi.Hesapla(kayit, Fixtures.Instant("2026-03-15T22:30:00Z"));

        var hesap = YerelVakitHesaplayici.Hesapla(Fixtures.Day("2026-03-16"), 41.01, 28.98, Fixtures.Istanbul);
        // The expected value uses the same invariant "HH:mm" form as the summary rows.
        var ogle = koordinatVar ? hesap.Ogle.ToString("HH:mm", CultureInfo.InvariantCulture) : "12:00";
        Assert.Equal(ogle, s.Vakitler.Single(r => r.Ad == "Öğle").Saat);
        Assert.Equal("İmsak", s.Ad);   // today's İmsak at the location, not "(yarın)"
    }

    /// <summary>
    /// Anything under a minute, negatives included, reads "1 dk'dan az". 299 s truncates to 4 dk.
    /// Whole hours drop the minutes, and 93600 s stays "26 sa" with no days.
    /// </summary>
    [Theory]
    [InlineData(-300, "1 dk'dan az")]
    [InlineData(59, "1 dk'dan az")]
    [InlineData(299, "4 dk")]
    [InlineData(3600, "1 sa")]
    [InlineData(5400, "1 sa 30 dk")]
    [InlineData(93600, "26 sa")]
    public void RemainingText(int saniye, string beklenen) =>
        Assert.Equal(beklenen, VakitMetinleri.KalanSureMetni(TimeSpan.FromSeconds(saniye)));

    [Fact]
    public void WidgetRecordFile_WritesOnlyOnChangeAndReadsBack()
    {
        // A fresh folder with a nested widget subfolder that does not exist yet, so the first
        // write must create it.
        var yol = Path.Combine(Path.GetTempPath(), "hv-" + Guid.NewGuid().ToString("N"), "widget", "vakit-kaydi.json");
        try
        {
            Assert.True(VakitKaydiDosyasi.YazDegistiyse(yol, Kayit()));
            // Writing identical content again reports no change.
            Assert.False(VakitKaydiDosyasi.YazDegistiyse(yol, Kayit()));
            Assert.Equal(Kayit(), VakitKaydiDosyasi.Oku(yol));
            // Times are stored as "HH:mm" text.
            Assert.Contains("\"Imsak\":\"05:45\"", File.ReadAllText(yol));
            Assert.True(VakitKaydiDosyasi.YazDegistiyse(yol, Kayit() with { Imsak = Fixtures.Time("05:44") }));
            // A changed write leaves only the record file in the folder.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(yol)!));   // no temporary file left
        }
        finally { Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(yol))!, true); }
    }

    /// <summary>
    /// A missing file, invalid JSON, a one-digit hour ("5:45") and a missing ErtesiImsak all read
    /// as null.
    /// </summary>
    [Theory]
    [InlineData(null)]   // no file
    [InlineData("not json")]
    [InlineData("""{"Imsak":"5:45","Gunes":"07:09","Ogle":"13:18","Ikindi":"16:39","Aksam":"19:18","Yatsi":"20:37","ErtesiImsak":"05:43","Timezone":"Europe/Istanbul"}""")]
    [InlineData("""{"Imsak":"05:45","Gunes":"07:09","Ogle":"13:18","Ikindi":"16:39","Aksam":"19:18","Yatsi":"20:37","Timezone":"Europe/Istanbul"}""")]
    public void WidgetRecordFile_UnreadableOrMalformed_GivesNull(string? icerik)
    {
        var yol = Path.Combine(Path.GetTempPath(), "hv-" + Guid.NewGuid().ToString("N") + ".json");
        // For the null case no file is ever created.
        if (icerik is not null) File.WriteAllText(yol, icerik);
        try { Assert.Null(VakitKaydiDosyasi.Oku(yol)); }
        finally { File.Delete(yol); }
    }

    /// <summary>
    /// Dates outside the conversion table's range give null rather than a date.
    /// </summary>
    [Theory]
    [InlineData("2026-02-18", "1 Ramazan 1447")]
    [InlineData("2077-11-17", null)]   // past the Umm al-Qura table
    [InlineData("1900-01-01", null)]
    public void HijriDate(string miladi, string? beklenen) =>
        Assert.Equal(beklenen, HicriTakvim.Cevir(Fixtures.Day(miladi))?.Metin);
}
