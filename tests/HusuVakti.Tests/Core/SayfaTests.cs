/*
 * Tests Quran page navigation helpers: swipe and step targets, following the page of the playing
 * verse, the rule for counting a page as read, two-page spreads, view-part toggles and sura
 * search. Pages run from 1 to 604, and any move outside that range returns null instead of being
 * clamped. The search tests use a small fixed sura list.
 */
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

public class SayfaTests
{
    /// <summary>
    /// In Mushaf direction a right swipe moves forward and Ters reverses that. No page exists past
    /// 604 or before 1, and page 0 itself is invalid.
    /// </summary>
    [Theory]
    [InlineData(10, KaydirmaYonu.Mushaf, YatayHareket.Sag, 11)]
    [InlineData(10, KaydirmaYonu.Ters, YatayHareket.Sag, 9)]
    [InlineData(604, KaydirmaYonu.Mushaf, YatayHareket.Sag, null)]
    [InlineData(1, KaydirmaYonu.Mushaf, YatayHareket.Sol, null)]
    [InlineData(0, KaydirmaYonu.Mushaf, YatayHareket.Sag, null)]
    public void Swipe_PageByDirection(int sayfa, KaydirmaYonu yon, YatayHareket hareket, int? hedef)
        => Assert.Equal(hedef, SayfaGezinme.KaydirmaHedefi(sayfa, yon, hareket));

    [Theory]
    [InlineData(false, true)]
    [InlineData(false, false)]
    [InlineData(true, true)]
    [InlineData(true, false)]
    public void Swipe_AnimationDirectionAgreesWithSwipeRule(bool tersCevir, bool ileri)
    {
        // For both flags, the motion that Hareket picks for the chosen direction must lead
        // KaydirmaHedefi to the intended page, so the animation and the swipe agree.
        var yon = SayfaKonumu.YonSec(tersCevir);
        Assert.Equal(ileri ? 11 : 9, SayfaGezinme.KaydirmaHedefi(10, yon, SayfaKonumu.Hareket(yon, ileri)));
    }

    /// <summary>
    /// Five minus two gives 3. A zero step, page 0 as the start, and a step of int.MaxValue all
    /// give null.
    /// </summary>
    [Theory]
    [InlineData(5, -2, 3)]
    [InlineData(5, 0, null)]
    [InlineData(0, 1, null)]
    [InlineData(5, int.MaxValue, null)]
    public void Step_TargetWithinBounds(int sayfa, int delta, int? hedef) => Assert.Equal(hedef, SayfaKonumu.Hedef(sayfa, delta));

    /// <summary>
    /// The view follows the playing page when nothing played before or the view still shows the
    /// previous playing page. It stops once the user has moved away (visible 10, previous 9). It
    /// gives null when no move is needed or the page is past 604.
    /// </summary>
    [Theory]
    [InlineData(10, null, 11, 11)]
    [InlineData(10, 10, 11, 11)]
    [InlineData(10, 9, 11, null)]
    [InlineData(10, 10, 10, null)]
    [InlineData(10, null, 605, null)]
    public void Follow_PlayingVersesPageUntilUserLeaves(int gorunen, int? oncekiCalan, int calan, int? hedef)
        => Assert.Equal(hedef, SayfaKonumu.TakipHedefi(gorunen, oncekiCalan, calan));

    /// <summary>
    /// Only a step to the very next page counts as reading; a skip or a step past 604 does not.
    /// </summary>
    [Theory]
    [InlineData(10, 11, true)]
    [InlineData(10, 12, false)]
    [InlineData(604, 605, false)]
    public void PageRead_OnlyOnStepToNextPage(int ayrilan, int yeni, bool okundu)
        => Assert.Equal(okundu, SayfaKonumu.SayfaOkunduSayilir(ayrilan, yeni));

    /// <summary>
    /// Spreads begin on an odd page: 6 is paired as (5,6) and 604 as (603,604). Adim moves to the
    /// start of the next or previous spread, and stops at the ends.
    /// </summary>
    [Theory]
    [InlineData(6, 5, 7, 3)]
    [InlineData(1, 1, 3, null)]
    [InlineData(604, 603, null, 601)]
    public void Spread_OddPageFirst_StepsBySpread(int sayfa, int onceki, int? ileri, int? geri)
    {
        Assert.Equal((onceki, onceki + 1), SayfaCifti.Cift(sayfa));
        Assert.Equal((ileri, geri), (SayfaCifti.Adim(sayfa, ileri: true), SayfaCifti.Adim(sayfa, ileri: false)));
    }

    [Fact]
    public void Spread_OutOfRange_GivesNull() => Assert.Null(SayfaCifti.Cift(605));

    [Fact]
    public void ViewParts_LastOpenPartCannotClose()
    {
        // All three parts start open. Closing the last open one is refused and returns false.
        var tercih = new GorunumTercihi();
        Assert.True(tercih.DegistirAcKapa(GorunumParcasi.Arapca));
        Assert.True(tercih.DegistirAcKapa(GorunumParcasi.Okunus));
        Assert.False(tercih.DegistirAcKapa(GorunumParcasi.Meal));
        Assert.Equal((false, false, true, 1), (tercih.Arapca, tercih.Okunus, tercih.Meal, tercih.AcikSayisi));
        // Once Arapca is open again, Meal can close, because another part stays open.
        Assert.True(tercih.DegistirAcKapa(GorunumParcasi.Arapca));
        Assert.True(tercih.DegistirAcKapa(GorunumParcasi.Meal));
        Assert.Equal((true, false, false), (tercih.Acik(GorunumParcasi.Arapca), tercih.Acik(GorunumParcasi.Okunus), tercih.Acik(GorunumParcasi.Meal)));
    }

    private static readonly Sure[] Sureler =
    [
        new() { No = 1, TurkceAd = "Fâtiha", Transliterasyon = "al-Fatiha" },
        new() { No = 11, TurkceAd = "Hûd", Transliterasyon = "Hud" },
        new() { No = 18, TurkceAd = "Kehf", Transliterasyon = "al-Kahf" },
        new() { No = 110, TurkceAd = "Nasr", Transliterasyon = "an-Nasr" },
        new() { No = 112, TurkceAd = "İhlâs", Transliterasyon = "al-Ikhlas" },
    ];

    /// <summary>
    /// A numeric query matches numbers by prefix ("11" gives 11, 110 and 112). Names are matched
    /// after folding case and circumflex ("ihlas" finds "İhlâs"), and the transliteration is
    /// searched too ("kahf").
    /// </summary>
    [Theory]
    [InlineData("11", new[] { 11, 110, 112 })]
    [InlineData("ihlas", new[] { 112 })]
    [InlineData("kahf", new[] { 18 })]
    [InlineData("yok", new int[0])]
    public void SuraSearch_NumberPrefixOrFoldedName(string sorgu, int[] beklenen)
        => Assert.Equal(beklenen, SureArama.Ara(Sureler, sorgu).Select(s => s.No));

    /// <summary>
    /// A blank query returns the same array instance, not a copy.
    /// </summary>
    [Fact]
    public void SuraSearch_BlankQuery_GivesListItself() => Assert.Same(Sureler, SureArama.Ara(Sureler, "  "));
}
