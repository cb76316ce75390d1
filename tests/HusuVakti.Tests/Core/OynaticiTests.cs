/*
 * Tests the Quran player state machine OynaticiDurumMakinesi, the sleep timer UykuZamanlayici and
 * the display helpers in OynaticiCubukMantigi. Each state-changing call returns whether the event
 * was accepted in the current state. Events that arrive late or in the wrong order are ignored
 * rather than thrown; only a load with mode Yok throws. The timer tests measure against the fixed
 * instant An.
 */
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

public class OynaticiTests
{
    private static readonly DateTimeOffset An = new(2025, 3, 1, 22, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Player_SuraPlayedToTheEnd_FinishesAndCompletesEndOfSuraSleep()
    {
        var oynatici = new OynaticiDurumMakinesi();
        var uyku = new UykuZamanlayici();
        // The sleep mode is set to stop when the sura ends.
        uyku.SureSonundaDur();
        oynatici.YuklemeBasladi(OynaticiKipi.Sure);
        Assert.True(oynatici.CalmaBasladi());
        Assert.True(oynatici.Duraklat());
        Assert.True(oynatici.Devam());
        // When the sura finishes with end-of-sura sleep set, both flags are true. The player is
        // then finished with no mode, and sleep is switched off.
        Assert.Equal(new SureSonuSonucu(true, true), oynatici.SureBitti(uyku));
        Assert.Equal((OynaticiDurumu.Bitti, OynaticiKipi.Yok, false, UykuKipi.Kapali), (oynatici.Durum, oynatici.Kip, oynatici.Etkin, uyku.Kip));
        // A second SureBitti after finishing is ignored.
        Assert.Equal(new SureSonuSonucu(false, false), oynatici.SureBitti(uyku));
    }

    [Fact]
    public void Player_LateOrMisplacedEvents_Ignored()
    {
        var oynatici = new OynaticiDurumMakinesi();
        // Yok is not a playable mode, so loading with it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => oynatici.YuklemeBasladi(OynaticiKipi.Yok));
        oynatici.YuklemeBasladi(OynaticiKipi.Sure);
        // While loading, a pause or a single-verse end is rejected. After Durdur, a late
        // CalmaBasladi or Devam is ignored and the state stays Durgun.
        Assert.False(oynatici.Duraklat());
        Assert.False(oynatici.TekAyetBitti());
        oynatici.Durdur();
        Assert.False(oynatici.CalmaBasladi());
        Assert.False(oynatici.Devam());
        Assert.Equal(OynaticiDurumu.Durgun, oynatici.Durum);

        oynatici.YuklemeBasladi(OynaticiKipi.TekAyet);
        // In single-verse mode SureBitti is ignored, while TekAyetBitti is accepted and returns
        // the player to Durgun with no mode.
        Assert.Equal(new SureSonuSonucu(false, false), oynatici.SureBitti(new UykuZamanlayici()));
        Assert.True(oynatici.TekAyetBitti());
        Assert.Equal((OynaticiDurumu.Durgun, OynaticiKipi.Yok), (oynatici.Durum, oynatici.Kip));
    }

    /// <summary>
    /// Looping needs all three conditions: repeat requested, sleep not set to SureSonu, and sura
    /// mode.
    /// </summary>
    [Theory]
    [InlineData(true, UykuKipi.Kapali, OynaticiKipi.Sure, true)]
    [InlineData(true, UykuKipi.SureSonu, OynaticiKipi.Sure, false)]
    [InlineData(true, UykuKipi.Sure, OynaticiKipi.TekAyet, false)]
    [InlineData(false, UykuKipi.Kapali, OynaticiKipi.Sure, false)]
    public void Player_LoopOnlyInSuraModeWithoutEndOfSuraSleep(bool tekrar, UykuKipi uyku, OynaticiKipi kip, bool acik)
        => Assert.Equal(acik, OynaticiDurumMakinesi.DonguAcikMi(tekrar, uyku, kip));

    /// <summary>
    /// The result is the index of the last start time not after the position. 7.0 lies between 5.2
    /// and 9.8, giving 1. Exactly 9.8 gives 2. A position before the first start gives 0, and an
    /// empty list gives -1.
    /// </summary>
    [Theory]
    [InlineData(7.0, 1)]
    [InlineData(9.8, 2)]
    [InlineData(-1.0, 0)]
    public void Player_VerseIndexAtPosition(double konum, int indeks)
    {
        Assert.Equal(indeks, OynaticiDurumMakinesi.AyetIndeksi([0, 5.2, 9.8], konum));
        Assert.Equal(-1, OynaticiDurumMakinesi.AyetIndeksi([], konum));
    }

    /// <summary>
    /// The result is the range of verses finished when the current index changes, out of 7 verses.
    /// Moving 3→4 finishes verse 3 and 3→5 finishes 3–4, while a jump of three (3→6), no change and
    /// -1 give null. Wrapping to 0 counts only from the last index (6→0 gives 6-6, 5→0 gives null).
    /// </summary>
    [Theory]
    [InlineData(3, 4, "3-3")]
    [InlineData(3, 5, "3-4")]
    [InlineData(3, 6, null)]
    [InlineData(3, 3, null)]
    [InlineData(6, 0, "6-6")]
    [InlineData(5, 0, null)]
    [InlineData(-1, 0, null)]
    public void Player_FinishedVersesOnVerseChange(int onceki, int yeni, string? biten)
        => Assert.Equal(biten, OynaticiDurumMakinesi.BitenAyetler(onceki, yeni, 7) is { } a ? $"{a.Item1}-{a.Item2}" : null);

    [Fact]
    public void Sleep_TimedCountdown()
    {
        var uyku = new UykuZamanlayici();
        // A zero duration is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => uyku.Baslat(TimeSpan.Zero, An));
        uyku.Baslat(TimeSpan.FromMinutes(30), An);
        // Before the start, the full 30 minutes remain rather than 35. After the end, the
        // remaining time stays at zero.
        Assert.Equal(TimeSpan.FromMinutes(30), uyku.Kalan(An.AddMinutes(-5)));
        Assert.Equal(TimeSpan.FromMinutes(10), uyku.Kalan(An.AddMinutes(20)));
        Assert.False(uyku.DurmaliMi(An.AddMinutes(29)));
        // The timer must stop at exactly the 30-minute mark.
        Assert.True(uyku.DurmaliMi(An.AddMinutes(30)));
        Assert.Equal(TimeSpan.Zero, uyku.Kalan(An.AddHours(1)));
        // In timed mode the end of a sura does not stop playback.
        Assert.False(uyku.SureBittiBildir());
        uyku.Iptal();
        Assert.Null(uyku.Kalan(An));
    }

    /// <summary>
    /// Minutes round up with a minimum of 1: 119.5 s gives 2 and 0 s gives 1. 3900 s is 65 minutes,
    /// shown as "1 sa 05 dk" but spoken as 65 dakika.
    /// </summary>
    [Theory]
    [InlineData(UykuKipi.Sure, 119.5, "2 dk", "Uyku zamanlayıcısı, 2 dakika kaldı")]
    [InlineData(UykuKipi.Sure, 0.0, "1 dk", "Uyku zamanlayıcısı, 1 dakika kaldı")]
    [InlineData(UykuKipi.Sure, 3900.0, "1 sa 05 dk", "Uyku zamanlayıcısı, 65 dakika kaldı")]
    [InlineData(UykuKipi.SureSonu, 0.0, "Sûre sonu", "Uyku zamanlayıcısı: sûre bitince durur")]
    [InlineData(UykuKipi.Kapali, 0.0, "", "Uyku zamanlayıcısı kapalı")]
    public void Bar_SleepTexts(UykuKipi kip, double kalanSn, string metin, string aciklama)
    {
        var kalan = TimeSpan.FromSeconds(kalanSn);
        Assert.Equal((metin, aciklama), (OynaticiCubukMantigi.UykuMetni(kip, kalan), OynaticiCubukMantigi.UykuAciklamasi(kip, kalan)));
    }

    /// <summary>
    /// Seconds are truncated (65.9 s gives 1:05). Hours appear only from one hour up (3907 s =
    /// 1:05:07). Negative times show 0:00.
    /// </summary>
    [Theory]
    [InlineData(65.9, "1:05")]
    [InlineData(3907.0, "1:05:07")]
    [InlineData(-5.0, "0:00")]
    public void Bar_TimeText(double saniye, string metin)
        => Assert.Equal(metin, OynaticiCubukMantigi.ZamanMetni(TimeSpan.FromSeconds(saniye)));

    /// <summary>
    /// The ratio is (15−10)/(30−10) = 0.25. Beyond the top it is clamped to 1, and a zero-width
    /// range or NaN gives 0.
    /// </summary>
    [Theory]
    [InlineData(15.0, 10.0, 30.0, 0.25)]
    [InlineData(40.0, 10.0, 30.0, 1.0)]
    [InlineData(15.0, 10.0, 10.0, 0.0)]
    [InlineData(double.NaN, 10.0, 30.0, 0.0)]
    public void Bar_ProgressClamped(double konum, double alt, double ust, double oran)
        => Assert.Equal(oran, OynaticiCubukMantigi.IlerlemeOrani(konum, alt, ust));
}
