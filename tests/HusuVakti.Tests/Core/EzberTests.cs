/*
 * Checks how verse memorisation playback is ordered and stepped through. EzberSirasi expands a
 * verse range into repeat steps, and the mode decides the order. EzberOturumu hands out those
 * steps one Ilerle call at a time. On each call it checks a UykuZamanlayici, so a run can stop
 * when the sleep timer expires or end when the range is used up. The session tests reuse one
 * session and one timer across calls, so each result depends on the calls before it.
 */
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

public class EzberTests
{
    /// <summary>
    /// Fixed "now" for the session tests; the timer test moves it forward by ten and eleven
    /// minutes.
    /// </summary>
    private static readonly DateTimeOffset An = new(2025, 3, 1, 22, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Bekleme = TimeSpan.FromSeconds(2);

    // "verse.repeat"; "+" marks a pause before the step.
    [Theory]
    [InlineData(EzberKipi.HerAyet, 3, 2, "1.1 1.2 +2.1 2.2 +3.1 3.2")]
    [InlineData(EzberKipi.Aralik, 3, 2, "1.1 +2.1 +3.1 +1.2 +2.2 +3.2")]
    [InlineData(EzberKipi.Aralik, 1, 3, "1.1 1.2 1.3")]
    public void Order_ByMode_PausesOnlyWhenTheVerseChanges(EzberKipi kip, int ayetSayisi, int tekrar, string beklenen)
    {
        // Aralik(112, 1, n) covers verses 1..n of sura 112. HerAyet finishes all repeats of a
        // verse before moving on, while Aralik plays the whole range once per repeat pass. A
        // one-verse range never changes verse, so it gets no pause at all.
        var sira = new EzberSirasi(EzberSirasi.Aralik(112, 1, ayetSayisi), tekrar, kip, Bekleme);
        var adimlar = sira.Adimlar().ToList();
        // Steps are encoded as "verse.repeat" with a leading "+" when that step's pause equals
        // Bekleme, so the string checks order and pause placement together.
        Assert.Equal(beklenen, string.Join(" ", adimlar.Select(a => (a.OncesindeBekleme == Bekleme ? "+" : "") + $"{a.AyetNo}.{a.TekrarNo}")));
        Assert.All(adimlar, a => Assert.Equal((112, tekrar), (a.SureNo, a.ToplamTekrar)));
        Assert.All(adimlar, a => Assert.Contains(a.OncesindeBekleme, new[] { TimeSpan.Zero, Bekleme }));
        // Sonraki(i) gives the step after index i and null after the last step.
        Assert.Equal(adimlar[1], sira.Sonraki(0));
        Assert.Null(sira.Sonraki(adimlar.Count - 1));
    }

    [Fact]
    public void Order_InvalidInput()
    {
        // A start verse after the end verse gives an empty range rather than an exception.
        Assert.Empty(EzberSirasi.Aralik(1, 5, 4));
        // A repeat count of zero is rejected when the sequence is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => new EzberSirasi(EzberSirasi.Aralik(1, 1, 7), 0, EzberKipi.HerAyet));
    }

    [Fact]
    public void Session_PlaysStepsThenFinishes_CompletesEndOfSuraSleepOnce()
    {
        var oturum = new EzberOturumu(new EzberSirasi(EzberSirasi.Aralik(1, 1, 2), 1, EzberKipi.HerAyet));
        var uyku = new UykuZamanlayici();
        uyku.SureSonundaDur();

        // With the timer set to stop at the end of the sura, the two verses play and the next call
        // ends the run with the flag true. After that the timer is off.
        Assert.Equal((EzberKarari.Cal, 1), Karar(oturum.Ilerle(uyku, An)));
        Assert.Equal((EzberKarari.Cal, 2), Karar(oturum.Ilerle(uyku, An)));
        Assert.Equal(new EzberIlerlemeSonucu(EzberKarari.Bitti, null, true), oturum.Ilerle(uyku, An));
        Assert.Equal(UykuKipi.Kapali, uyku.Kip);
        // A further call still reports Bitti, but the flag is false because the end-of-sura stop
        // has already been used, and AdimNo stays at the two steps played.
        Assert.Equal(new EzberIlerlemeSonucu(EzberKarari.Bitti, null, false), oturum.Ilerle(uyku, An));
        Assert.Equal(2, oturum.AdimNo);
    }

    [Fact]
    public void Session_SleepTimerRunsOut_StopsThenGoesOnWhereItLeft()
    {
        var oturum = new EzberOturumu(new EzberSirasi(EzberSirasi.Aralik(1, 1, 3), 1, EzberKipi.HerAyet));
        var uyku = new UykuZamanlayici();
        uyku.Baslat(TimeSpan.FromMinutes(10), An);

        Assert.Equal((EzberKarari.Cal, 1), Karar(oturum.Ilerle(uyku, An)));
        // At exactly ten minutes the timer counts as expired, so the session stops without taking
        // a step. The timer switches off, and the next call resumes at verse 2.
        Assert.Equal(new EzberIlerlemeSonucu(EzberKarari.UykuDurdu, null, false), oturum.Ilerle(uyku, An.AddMinutes(10)));
        Assert.Equal((UykuKipi.Kapali, 1), (uyku.Kip, oturum.AdimNo));
        Assert.Equal((EzberKarari.Cal, 2), Karar(oturum.Ilerle(uyku, An.AddMinutes(11))));
    }

    /// <summary>
    /// Reduces a result to its decision and verse number, using 0 when no step is attached.
    /// </summary>
    private static (EzberKarari, int) Karar(EzberIlerlemeSonucu sonuc) => (sonuc.Karar, sonuc.Adim?.AyetNo ?? 0);
}
