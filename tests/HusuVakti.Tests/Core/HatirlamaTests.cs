/*
 * Covers four areas: reminders planned a set number of minutes before imsak, non-overlapping
 * notification ids, prayer-time notifications, and the picker for due notifications. Gun builds an
 * Istanbul day with imsak fixed at 05:43, and Acik switches a reminder type on with its default
 * settings. HatirlaticiPlanlayici.Planla turns days, settings and a clock into timed triggers, and
 * only triggers after the clock's instant are kept. VadesiGelenler.Bul then picks which planned
 * notifications fall inside a recent time window.
 */
using System.Globalization;
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Models;

namespace HusuVakti.Tests;

public class HatirlamaTests
{
    /// <summary>
    /// Every test day has imsak at 05:43, so trigger times differ only by each reminder's minutes.
    /// </summary>
    private static GunlukVakitler Gun(string tarih) => Fixtures.IstanbulGunu with { Tarih = Fixtures.Day(tarih), Imsak = Fixtures.Time("05:43") };

    private static HatirlaticiAyari Acik(HatirlaticiTuru tur, bool? yalnizRamazan = null)
    {
        var a = HatirlaticiAyari.Varsayilan(tur) with { Acik = true };
        // YalnizRamazan is overridden only when a value is passed; otherwise the type's default
        // stays.
        return yalnizRamazan is { } r ? a with { YalnizRamazan = r } : a;
    }

    [Fact]
    public void Plan_SetsEachReminderItsMinutesBeforeImsak()
    {
        // Monday 2026-03-16 is 27 Ramadan; defaults: sahur 90 (Ramadan only), teheccüd 120, Monday/Thursday 60.
        var ayarlar = Enum.GetValues<HatirlaticiTuru>().Select(t => Acik(t)).ToList();
        // The clock is set a day earlier, so every trigger is still in the future. 05:43 minus
        // 120, 90 and 60 minutes gives 03:43, 04:13 and 04:43, returned in time order.
        var tetikler = HatirlaticiPlanlayici.Planla([Gun("2026-03-16")], ayarlar, Fixtures.Clock(Fixtures.Instant("2026-03-15T12:00:00Z")));

        Assert.Equal(
            [(HatirlaticiTuru.Teheccud, "03:43"), (HatirlaticiTuru.Sahur, "04:13"), (HatirlaticiTuru.PazartesiPersembeOrucu, "04:43")],
            tetikler.Select(t => (t.Tur, t.Zaman.ToString("HH:mm", CultureInfo.InvariantCulture))));
        // Triggers carry Istanbul's +03:00 offset rather than UTC.
        Assert.All(tetikler, t => Assert.Equal(TimeSpan.FromHours(3), t.Zaman.Offset));
        Assert.Equal("Pazartesi günü — imsak 05:43", tetikler[2].Metin);
    }

    [Theory]
    [InlineData("2026-03-15", HatirlaticiTuru.Sahur, true, true)]     // 26 Ramadan
    [InlineData("2026-03-20", HatirlaticiTuru.Sahur, true, false)]    // 1 Şevval
    [InlineData("2026-03-20", HatirlaticiTuru.Sahur, false, true)]
    [InlineData("2026-03-17", HatirlaticiTuru.PazartesiPersembeOrucu, false, false)]   // Tuesday
    [InlineData("2026-03-19", HatirlaticiTuru.PazartesiPersembeOrucu, false, true)]    // Thursday
    [InlineData("2026-03-23", HatirlaticiTuru.PazartesiPersembeOrucu, true, false)]    // Monday outside Ramadan
    public void Plan_DayFilter(string tarih, HatirlaticiTuru tur, bool yalnizRamazan, bool kurulur)
    {
        // With the clock at the start of the month every trigger is in the future, so only the day
        // filter decides. Sahur set to Ramadan-only is dropped on 1 Şevval, and a Monday outside
        // Ramadan is dropped when Ramadan-only is set.
        var tetikler = HatirlaticiPlanlayici.Planla([Gun(tarih)], [Acik(tur, yalnizRamazan)], Fixtures.Clock(Fixtures.Instant("2026-03-01T00:00:00Z")));
        Assert.Equal(kurulur, tetikler.Count == 1);
    }

    [Theory]
    [InlineData(-1, true)]
    [InlineData(0, false)]    // a trigger at now is past
    public void Plan_SkipsTriggersNotAfterNowAndSwitchedOff(int saniye, bool kurulur)
    {
        // "Now" sits one second before, or exactly on, the 04:13 sahur trigger. Teheccüd is left
        // switched off, so it must add nothing even though its 05:38 time is still ahead.
        var sahur = Fixtures.Instant("2026-03-16T04:13:00+03:00").AddSeconds(saniye);
        var ayarlar = new[] { Acik(HatirlaticiTuru.Sahur), HatirlaticiAyari.Varsayilan(HatirlaticiTuru.Teheccud) with { DakikaOnce = 5 } };

        var tetikler = HatirlaticiPlanlayici.Planla([Gun("2026-03-16")], ayarlar, Fixtures.Clock(sahur));
        Assert.Equal(kurulur, tetikler.Count == 1);
    }

    /// <summary>
    /// Minutes round to the nearest multiple of five and are clamped to 5..240: 92 becomes 90, 93
    /// becomes 95, 2 becomes 5, and 500 becomes 240.
    /// </summary>
    [Theory]
    [InlineData(92, 90)]
    [InlineData(93, 95)]
    [InlineData(2, 5)]
    [InlineData(500, 240)]
    public void Settings_MinutesOnFiveMinuteGridWithinLimits(int girilen, int beklenen) =>
        Assert.Equal(beklenen, HatirlaticiAyari.DakikaSinirla(girilen));

    /// <summary>
    /// Each type owns ten consecutive ids, starting at 201 for sahur, 211 for teheccüd and 221 for
    /// Monday/Thursday, with the slot added on top. Slots outside 0..9 throw.
    /// </summary>
    [Theory]
    [InlineData(HatirlaticiTuru.Sahur, 0, 201)]
    [InlineData(HatirlaticiTuru.Teheccud, 3, 214)]
    [InlineData(HatirlaticiTuru.PazartesiPersembeOrucu, 9, 230)]
    [InlineData(HatirlaticiTuru.Sahur, 10, null)]
    [InlineData(HatirlaticiTuru.Sahur, -1, null)]
    public void ReminderIds(HatirlaticiTuru tur, int sira, int? beklenen)
    {
        if (beklenen is null) Assert.Throws<ArgumentOutOfRangeException>(() => HatirlaticiKimlik.Kimlik(tur, sira));
        else Assert.Equal(beklenen, HatirlaticiKimlik.Kimlik(tur, sira));
    }

    [Fact]
    public void NotificationIdBlocks_DoNotOverlap()
    {
        var vakit = Enum.GetValues<VakitTuru>().Select(VakitBildirimPlani.Kimlik).ToList();
        var hepsi = vakit.Concat(HatirlaticiKimlik.Tumu).Concat(TebrikKimlik.Tumu).ToList();

        // Prayer, reminder and greeting ids must all be distinct; the reminder block holds 30 ids.
        Assert.Equal(hepsi.Count, hepsi.Distinct().Count());
        Assert.Equal(30, HatirlaticiKimlik.Tumu.Count);
    }

    [Fact]
    public void PrayerNotifications_SixAtEachPrayersLocalInstant()
    {
        // Under a device culture whose time separator is '.', the text must still read 13:18.
        var kultur = CultureInfo.CurrentCulture;
        // da-DK uses '.' as its time separator, so text built with the current culture would show
        // 13.18. The original culture is restored in finally even if the call throws.
        CultureInfo.CurrentCulture = new("da-DK");
        IReadOnlyList<PlanliBildirim> tetikler;
        try { tetikler = VakitBildirimPlani.Tetikler(Fixtures.IstanbulGunu, Fixtures.Istanbul); }
        finally { CultureInfo.CurrentCulture = kultur; }

        // One notification per prayer time, with ids 1 to 6 in order.
        Assert.Equal([1, 2, 3, 4, 5, 6], tetikler.Select(t => t.Kimlik));
        Assert.Equal(
            ["02:45", "04:09", "10:18", "13:39", "16:18", "17:37"],
            tetikler.Select(t => t.An.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture)));
        // The text shows local 13:18, while the instant checked above is 10:18 UTC.
        Assert.Equal(("Öğle vakti", "Öğle vakti girdi (13:18)."), (tetikler[2].Baslik, tetikler[2].Metin));
    }

    /// <summary>
    /// In Berlin, 02:30 on 29 March does not exist and becomes 03:30 summer time, which is 01:30Z.
    /// On 25 October 02:30 occurs twice, and the +01:00 reading is used.
    /// </summary>
    [Theory]
    [InlineData("2026-03-29T05:00", "2026-03-29T03:00:00Z")]
    [InlineData("2026-03-29T02:30", "2026-03-29T01:30:00Z")]   // skipped by the spring jump: moved an hour on
    [InlineData("2026-10-25T02:30", "2026-10-25T01:30:00Z")]   // repeated in autumn: standard offset
    public void LocalInstant_AcrossDstChanges(string yerel, string utc) =>
        Assert.Equal(Fixtures.Instant(utc), HatirlaticiPlanlayici.YerelAn(DateTime.Parse(yerel, CultureInfo.InvariantCulture), Fixtures.Berlin));

    [Fact]
    public void Due_InWindowLatestPerIdSkippingShownAndStale()
    {
        static PlanliBildirim B(int id, string saat) => new(id, Fixtures.Instant($"2026-03-15T{saat}:00Z"), "b", "m");
        var tetikler = new[]
        {
            B(1, "08:15"),            // older than ten minutes before now
            B(2, "08:20"),            // on the lower bound: excluded
            B(3, "08:22"), B(3, "08:26"),
            B(4, "08:25"),            // already shown
            B(5, "08:30"),            // at now: included
            B(6, "08:31"),
        };
        var son = Fixtures.Instant("2026-03-15T08:00:00Z");
        var simdi = Fixtures.Instant("2026-03-15T08:30:00Z");

        // The window is (now − 10 min, now], here (08:20, 08:30]; the last check at 08:00 is
        // earlier and so does not narrow it. For id 3 only the later time is kept, id 4 is skipped
        // through its Anahtar, and 08:31 is still in the future.
        var vade = VadesiGelenler.Bul(tetikler, son, simdi, new HashSet<string> { B(4, "08:25").Anahtar });

        Assert.Equal([(3, "08:26"), (5, "08:30")], vade.Select(t => (t.Kimlik, t.An.ToString("HH:mm", CultureInfo.InvariantCulture))));
        // When the last check equals now the window is empty, even without a shown set.
        Assert.Empty(VadesiGelenler.Bul(tetikler, simdi, simdi));
    }
}
