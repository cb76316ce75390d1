// The Quran reader's jobs, run in the started app as a user runs them: the reader (kuran), the
// tracking page (kuran-takip), the daily goal (vird-ayar) and the home page's hatim card.
// Lists have no platform view here, so a scroll leaves no trace: where the reader stands is read
// from the place it keeps ("Kaldığın yerden…").
using HusuVakti.App.Models;
using HusuVakti.App.Pages;
using HusuVakti.App.Services;
using HusuVakti.Core.Kuran;
using Microsoft.Extensions.DependencyInjection;

namespace HusuVakti.Tests;

/// <summary>
/// Reader tests share the started app with the other "Uygulama" tests and run one after another.
/// </summary>
[Collection("Uygulama")]
public class KuranOkuyucuTests(Uygulama uygulama) : IDisposable
{
    /// <summary>
    /// An Arabic character followed by anything up to the next "·": a row's Arabic field.
    /// </summary>
    private const string Arapca = @"\p{IsArabic}[^·]*";

    private HusuVakti.MauiHost.Host Host => uygulama.Host;

    /// <summary>The reader left closed with its default settings for the tests that follow.</summary>
    public void Dispose()
    {
        // Leaving to the home page closes the reader before its preferences are reset.
        Host.Git("//MainPage");
        foreach (var k in new[] { "kuran.gorunum", "kuran.arapcaBoyut", "kuran.mealBoyut", "kuran.satirAraligi", "kuran.ekranAcik", "kuran.kaydirmaTers" })
            Preferences.Remove(k);
        // The theme is applied on the UI thread; tests may have left the night or sepia theme.
        MainThread.InvokeOnMainThreadAsync(() => TemaYonetici.Uygula(Tema.Gunduz)).Wait();
    }

    /// <summary>A new reader page with no last place, in verse (0) or page (1) view, once it shows beklenen.</summary>
    private KuranOkuyucuSayfasi Okuyucu(int gorunum = 0, string rota = "kuran", string beklenen = "- 1 · Fâtiha ·")
    {
        // Leaving first, since an open reader would save its place again after the keys are
        // cleared.
        Host.Git("//MainPage"); // a reader still open keeps its place as it goes
        foreach (var k in new[] { "kuran.sonSure", "kuran.sonAyet", "kuran.sonSayfa" }) Preferences.Remove(k);
        // The view preference is read when the reader is created, so it is set before going to the
        // route.
        Preferences.Set("kuran.gorunum", gorunum);
        Komut("go " + rota, beklenen);
        // The shown page must be the reader, so callers can look up its named views.
        return Assert.IsType<KuranOkuyucuSayfasi>(Host.GorunenSayfa);
    }

    /// <summary>Carries out a command and returns the page, once it shows beklenen when given: work
    /// the app hands to the database may finish after the host first settles.</summary>
    private string Komut(string satir, string? beklenen = null)
    {
        Host.Komut(satir, yazdir: false);
        var sayfa = Host.Goster();
        // Up to 40 waits of 0.25 s, about 10 s, before the assertion below fails.
        for (var i = 0; beklenen is not null && !sayfa.Contains(beklenen) && i < 40; i++)
        {
            Host.Komut("wait 0.25", yazdir: false);
            sayfa = Host.Goster();
        }
        if (beklenen is not null) Assert.Contains(beklenen, sayfa);
        return sayfa;
    }

    /// <summary>Runs a change on the UI thread, as the platform would, and lets the app settle.</summary>
    private async Task<string> UI(Action is_, string? beklenen = null)
    {
        // Waits for the action on the main thread, then shows the page, waiting for beklenen when
        // it is given.
        await MainThread.InvokeOnMainThreadAsync(is_);
        return Komut("show", beklenen);
    }

    /// <summary>Taps the shown button that carries only an accessible description (an icon).</summary>
    private Task<string> Bas(string aciklama, string? beklenen = null) => UI(() => Host.GorunenSayfa!.GetVisualTreeDescendants()
        .OfType<Button>().Single(b => SemanticProperties.GetDescription(b) == aciklama).SendClicked(), beklenen);

    /// <summary>
    /// Looks a named view up on the page and casts it to T.
    /// </summary>
    private static T Ad<T>(Page sayfa, string ad) => (T)sayfa.FindByName(ad);

    /// <summary>
    /// First verse row of the main list, for reading its size and spacing values.
    /// </summary>
    private static AyetSatiri IlkSatir(Page sayfa) => ((IEnumerable<AyetSatiri>)Ad<CollectionView>(sayfa, "AyetListesi").ItemsSource).First();

    private string AnaSayfa()
    {
        // A location is saved before the home page opens.
        new KonumDeposu().Kaydet(new SeciliKonum(1, "İstanbul", 41.01, 28.98, "Europe/Istanbul"));
        Assert.IsType<HusuVakti.App.MainPage>(Host.Git("//MainPage"));
        return Host.Goster();
    }

    // ----- Read -----

    [Fact]
    public void SurahList_OpensASurahWithItsHeaderAndVerses()
    {
        Okuyucu();
        Assert.Contains("- 2 · Bakara · 286 âyet · Medine", Host.Goster());

        // Opening Fâtiha shows its header with verse count and place of revelation.
        var sure = Komut("tap Fâtiha", "1. Fâtiha  ·  7 âyet  ·  Mekke");

        // Each row reads number, bookmark star, play button, Arabic, transliteration and
        // translation.
        Assert.Matches($"- 2 · \\[☆\\] · \\[▶\\] · {Arapca} · Alhamdu lillahi rabbi alAAalameena · Hamd, Alemlerin Rabbi Allah'a mahsustur", sure);
    }

    [Fact]
    public void Pickers_GoToTheirSurahVerseAndPage()
    {
        Okuyucu();
        Komut("tap Fâtiha", "1. Fâtiha  ·  7 âyet");

        // Picker indexes start at 0: index 1 is surah 2, and later index 254 is verse 255.
        Komut("pick SureSecici 1", "2. Bakara  ·  286 âyet");
        Komut("pick AyetSecici 254");
        // Set now so the reader opened next starts in page view; the open reader keeps its view.
        Preferences.Set("kuran.gorunum", 1); // read by the next reader
        Komut("tap ←", "Kaldığın yerden: 2. Bakara · 255. âyet");

        Okuyucu(gorunum: 1);
        Komut("tap Fâtiha", "1. Fâtiha  ·  sayfa 1");
        // Page index 49 is page 50, which the header places in Âl-i İmrân; the picker shows its
        // cüz too.
        var sayfa = Komut("pick SayfaSecici 49", "3. Âl-i İmrân  ·  sayfa 50");
        Assert.Contains("SayfaSecici: 50. sayfa · 3. cüz", sayfa);
        // In page view, verse index 92 (verse 93) moves to the page that holds it, 62.
        Komut("pick AyetSecici 92", "3. Âl-i İmrân  ·  sayfa 62");
    }

    [Fact]
    public async Task PageView_ShowsAPage_AndTurnsForwardAndBack()
    {
        Okuyucu(gorunum: 1);
        var ilk = Komut("tap Fâtiha", "1. Fâtiha  ·  sayfa 1");
        // Page 1 holds only Fâtiha: no Bakara row before the player button.
        Assert.DoesNotContain("Bakara", ilk.Split("[OynatButonu]")[0]);

        var ikinci = await Bas("Sonraki sayfa", "2. Bakara  ·  sayfa 2");
        Assert.Matches($"- 2. Bakara · 1 · \\[☆\\] · \\[▶\\] · {Arapca} · Aliflammeem · Elif, Lam, Mim", ikinci);

        await Bas("Önceki sayfa", "1. Fâtiha  ·  sayfa 1");
    }

    [Fact]
    public async Task TwoPageSpread_OnAWideWindow_ShowsBothPages_StepsBySpreads_AndFollowsThePagingSide()
    {
        // The paging-side preference starts off, so the first page goes in the right-hand column.
        Preferences.Set("kuran.kaydirmaTers", false);
        var sayfa = Okuyucu(gorunum: 1);
        // Arranging the page 1400 wide makes the reader show two pages side by side.
        await UI(() => ((IView)sayfa).Arrange(new Rect(0, 0, 1400, 900)));

        var cift = Komut("tap Fâtiha", "1. Fâtiha  ·  sayfa 1–2");
        Assert.Contains("- 2. Bakara · 1 · [☆]", cift);
        CollectionView ilk = Ad<CollectionView>(sayfa, "AyetListesi"), ikinci = Ad<CollectionView>(sayfa, "AyetListesiSol");
        // The first page is in column 1 and the second in column 0.
        Assert.Equal((1, 0), (Grid.GetColumn(ilk), Grid.GetColumn(ikinci))); // the Mushaf's first page on the right

        // Paging steps a whole spread: pages 1–2 to 3–4 and back.
        await Bas("Sonraki sayfa", "2. Bakara  ·  sayfa 3–4");
        await Bas("Önceki sayfa", "1. Fâtiha  ·  sayfa 1–2");

        Komut("tap Aa");
        // Reversing the paging side swaps the two columns.
        Komut("toggle KaydirmaTersAnahtari");
        Assert.Equal((0, 1), (Grid.GetColumn(ilk), Grid.GetColumn(ikinci)));
    }

    [Fact]
    public void ContinueWhereYouLeft_AfterARestart_ReturnsToTheLastPlace()
    {
        Okuyucu();
        Komut("tap Yâsîn", "36. Yâsîn  ·  83 âyet");
        Komut("pick AyetSecici 19");
        // Going back shows the saved place with verse 20 and its page, 441.
        Komut("tap ←", "Kaldığın yerden: 36. Yâsîn · 20. âyet · sayfa 441 ▸");

        // A new reader, as after a restart, opens the last place by itself.
        Komut("back");
        // A reader opened anew goes straight to the saved surah without a tap.
        Komut("go kuran", "36. Yâsîn  ·  83 âyet");
        Komut("tap ←", "Kaldığın yerden: 36. Yâsîn · 20. âyet");
        Komut("tap Kaldığın yerden", "36. Yâsîn  ·  83 âyet");
    }

    [Fact]
    public void DeepLink_OpensThatVerse_InVerseAndInPageView()
    {
        // A route with sure and ayet opens Bakara at verse 255 and saves that as the last place.
        Okuyucu(rota: "kuran?sure=2&ayet=255", beklenen: "2. Bakara  ·  286 âyet");
        Assert.Equal((2, 255), (Preferences.Get("kuran.sonSure", 0), Preferences.Get("kuran.sonAyet", 0)));

        // In page view the same link opens page 42, which holds verse 255.
        Okuyucu(gorunum: 1, rota: "kuran?sure=2&ayet=255", beklenen: "2. Bakara  ·  sayfa 42");
        Assert.Contains("- 255 · [☆]", Host.Goster());
    }

    // ----- Search -----

    [Fact]
    public void Search_FiltersSurahs_FindsVersesByTheirTranslation_OpensAHit_AndSaysWhenNothingMatches()
    {
        Okuyucu();
        // The surah filter keeps Yâsîn for "yas" and hides Bakara.
        var sureler = Komut("type AramaKutusu yas");
        Assert.Contains("- 36 · Yâsîn", sureler);
        Assert.DoesNotContain("- 2 · Bakara", sureler);

        Komut("tap Yâsîn", "36. Yâsîn  ·");
        // The verse search matches the translation text, listing hits as "surah · verse".
        Komut("type AyetAramaKutusu mahsustur", "- 1. Fâtiha · 2. âyet · Hamd, Alemlerin Rabbi Allah'a mahsustur");
        // Tapping a hit opens its surah and stores that verse as the last place.
        Komut("tap 6. En'âm · 45. âyet", "6. En'âm  ·  165 âyet");
        Komut("tap ←", "Kaldığın yerden: 6. En'âm · 45. âyet");

        Komut("tap Yâsîn", "36. Yâsîn  ·");
        // A word matching nothing shows the empty-result text.
        Komut("type AyetAramaKutusu qqxxzz", "Eşleşen âyet bulunamadı");
    }

    // ----- Settings -----

    [Fact]
    public async Task Settings_ChangeTheReader_AndAreKept()
    {
        // Setting keys removed so the sizes start from their defaults before each one is raised.
        foreach (var k in new[] { "kuran.arapcaBoyut", "kuran.mealBoyut", "kuran.satirAraligi", "kuran.ekranAcik", "kuran.kaydirmaTers" })
            Preferences.Remove(k);
        var sayfa = Okuyucu();
        Komut("tap Fâtiha", "1. Fâtiha  ·  7 âyet");
        Komut("tap Aa");

        // One tap on each enlarge button; the first row must then show 30, 16, 2.2 and 1.7.
        await Bas("Arapça yazıyı büyüt");
        await Bas("Meâl yazısını büyüt");
        await Bas("Satır aralığını genişlet");
        var satir = IlkSatir(sayfa);
        Assert.Equal((30d, 16d, 2.2, 1.7), (satir.ArapcaBoyut, satir.MealBoyut, satir.ArapcaSatir, satir.MealSatir));
        // "Okunuş" hides the transliteration, so Fâtiha's first line no longer appears.
        Assert.DoesNotContain("Bismi Allahi", Komut("tap Okunuş"));
        Komut("toggle KaydirmaTersAnahtari");
        // Keep-screen-on is switched off, and the device display must follow.
        Komut("toggle EkranAcikAnahtari");
        Assert.False(DeviceDisplay.Current.KeepScreenOn);
        Komut("tap Gece");
        // The night theme changes the reader's background.
        Assert.Equal(Color.FromArgb("#020617"), sayfa.BackgroundColor);
        Komut("tap Sayfa sayfa", "1. Fâtiha  ·  sayfa 1");

        // A new reader, as after a restart, opens with them.
        Komut("go kuran", "1. Fâtiha  ·  sayfa 1");
        var yeni = Assert.IsType<KuranOkuyucuSayfasi>(Host.GorunenSayfa);
        var ayarlar = Komut("tap Aa");
        Assert.Contains("KaydirmaTersAnahtari: on", ayarlar);
        Assert.Contains("EkranAcikAnahtari: off", ayarlar);
        satir = IlkSatir(yeni);
        Assert.Equal((30d, 16d, 2.2, 1.7), (satir.ArapcaBoyut, satir.MealBoyut, satir.ArapcaSatir, satir.MealSatir));
        Assert.Equal(Color.FromArgb("#020617"), yeni.BackgroundColor);

        // Choosing sepia changes the new reader's background too.
        Komut("tap Sepya");
        Assert.Equal(Color.FromArgb("#F1E7D0"), yeni.BackgroundColor);
    }

    // ----- Bookmarks -----

    [Fact]
    public void Bookmarks_StarAVerse_SeeItListed_OpenIt_AndRemoveIt()
    {
        // Bookmarks cleared so the Hatim panel's list starts empty.
        Preferences.Remove("kuran.yerimleri");
        Okuyucu();
        Komut("tap İhlâs", "112. İhlâs  ·  4 âyet");

        // The star toggles: the first verse's row now shows a filled star.
        Assert.Matches($"- 1 · \\[★\\] · \\[▶\\] · {Arapca}", Komut("tap ☆"));
        Komut("pick SureSecici 0", "1. Fâtiha  ·  7 âyet");
        // The Hatim panel lists the bookmark with surah and verse.
        Komut("tap Hatim", "[★ 112. İhlâs · 1. âyet]");
        Komut("tap ★ 112. İhlâs", "112. İhlâs  ·  4 âyet");

        // Tapping the filled star removes the bookmark, and the list shows its empty text.
        Assert.Matches($"- 1 · \\[☆\\] · \\[▶\\] · {Arapca}", Komut("tap ★"));
        Komut("tap Hatim", "Henüz yer imi yok");
    }

    // ----- Hatim -----

    [Fact]
    public void Hatim_MarksACuzRead_OpensACuzAtItsStart_AndTheSummaryAndHomeCardFollow()
    {
        // Read cüz list cleared so the count starts at 0/30.
        Preferences.Remove("kuran.hatim.okunan");
        var sayfa = Okuyucu();
        Komut("tap Kevser", "108. Kevser  ·  3 âyet");
        Komut("tap Hatim", "0/30 cüz okundu  ·  %0");

        // A long press marks a cüz (the click that follows opens nothing).
        var ozet = Komut("hold 5", "1/30 cüz okundu  ·  %3");
        Assert.Contains("108. Kevser", ozet);
        var cuz5 = Ad<Grid>(sayfa, "CuzIzgara").Children.OfType<Button>().Single(b => b.Text == "5");
        // A marked cüz button takes the reader's accent colour from the app resources.
        Assert.Equal(Application.Current!.Resources["OkuyucuVurgu"], cuz5.BackgroundColor);

        // A tap opens a cüz at its first verse.
        Komut("tap 7", "5. Mâide  ·  120 âyet");
        Komut("tap ←", "Kaldığın yerden: 5. Mâide · 82. âyet");

        // The home page's hatim card shows the same count.
        Assert.Contains("Hatim: 1/30 cüz", AnaSayfa());
    }

    // ----- Tracking -----

    [Fact]
    public async Task Tracking_ShowsHatimHistory_ReadingAndMemorisation_SearchesSorts_AndStartsANewHatim()
    {
        var takip = Host.Services.GetRequiredService<TakipServisi>();
        var ilerleme = Host.Services.GetRequiredService<KuranIlerlemeServisi>();
        var cuzler = Host.Services.GetRequiredService<KuranIlerlemeDeposu>();
        // The tracking table shows dates in this day.month.year form.
        var bugun = DateTime.Now.ToString("dd.MM.yyyy");
        var defter = new EzberDefteri();
        defter.Degistir(112, 1);
        defter.Degistir(112, 2);
        // Verses 1 and 2 of İhlâs are stored as memorised, so its row reads "ezber 2/4".
        Preferences.Set("kuran.ezber.defter", defter.Serilestir());
        // Kâfirûn, Nasr and Tebbet read: their page (603) turned in page view.
        var kafirun = takip.OkumaSayisi(109);
        Okuyucu(gorunum: 1);
        Komut("tap Fâtiha", "1. Fâtiha  ·  sayfa 1");
        // Page index 602 is page 603, which opens with Kâfirûn.
        Komut("pick SayfaSecici 602", "109. Kâfirûn  ·  sayfa 603");
        // Turning past page 603 counts its surahs as read.
        await Bas("Sonraki sayfa", "112. İhlâs  ·  sayfa 604");
        // A hatim finished, cüz by cüz as the reader marks them.
        cuzler.HatimSifirla();
        ilerleme.HatimDegistiBildir();
        for (var c = 1; c <= 30; c++) { cuzler.CuzDegistir(c); ilerleme.HatimDegistiBildir(); }
        // The finished-hatim count after the loop, used for the summary and history lines.
        var biten = takip.HatimDurumu().Sayi;

        Komut("tap Hatim", "30/30 cüz okundu  ·  %100");
        // Kâfirûn's count is one higher, with today as its last reading.
        var tablo = Komut("tap Okuma takibi", $"- 109 · Kâfirûn · {kafirun + 1} kez okundu · son okuma {bugun}");
        Assert.Contains($"Tamamlanan hatim: {biten}", tablo);
        Assert.Contains($"{biten}. hatim: {bugun} – {bugun}", tablo);
        Assert.Contains($"- 112 · İhlâs · ", tablo);
        Assert.Contains($" · ezber 2/4 âyet · başlangıç {bugun} · tekrar yok", tablo);

        var bulunan = Komut("type Arama ihl");
        Assert.Contains("- 112 · İhlâs", bulunan);
        Assert.DoesNotContain("- 1 · Fâtiha", bulunan);
        Komut("type Arama ");
        Komut("tap Sıralama", "[Sıralama: en çok okunan]");
        var sira = ((IEnumerable<TakipSatiriGorunumu>)Ad<CollectionView>(Host.GorunenSayfa!, "Tablo").ItemsSource).Select(s => s.SureNo);
        // Sorted by read count descending, then surah number, as the service's own table gives it.
        Assert.Equal(takip.Tablo().OrderByDescending(s => s.OkumaSayisi).ThenBy(s => s.SureNo).Select(s => s.SureNo), sira);

        // Answers the confirmation that starting a new hatim asks for.
        uygulama.Cevaplar.Enqueue("Başla");
        var yeni = Komut("tap Yeni hatme başla");
        Assert.Contains("Sürmekte olan hatim yok.", yeni);
        Assert.Contains($"Tamamlanan hatim: {biten}", yeni);
        // A new hatim empties the read cüz list but keeps the finished count.
        Assert.Empty(cuzler.OkunanCuzler());
        // The memorisation book is removed so later tests start without it.
        Preferences.Remove("kuran.ezber.defter");
    }

    // ----- Daily goal -----

    [Fact]
    public async Task DailyGoal_ByVersesOrPages_WithAReminderTime_ShowsOnTheHomePage_AndIsRemoved()
    {
        // Goal, progress and reminder keys cleared so the home page offers to set a goal.
        foreach (var k in new[] { "kuran.vird.hedef", "kuran.vird.durum", "kuran.vird.hatirlatma" }) Preferences.Remove(k);
        var ilerleme = Host.Services.GetRequiredService<KuranIlerlemeServisi>();
        Assert.Contains("Günlük vird hedefi koy", AnaSayfa());

        var ayar = Assert.IsType<VirdAyarSayfasi>(Host.Git("vird-ayar"));
        Komut("tap Âyet");
        Komut("type MiktarKutusu 10");
        Komut("toggle HatirlatmaAnahtari");
        // 20:30 is stored as minutes since midnight: 20 × 60 + 30 = 1230.
        await UI(() => Ad<TimePicker>(ayar, "SaatSecici").Time = new TimeSpan(20, 30, 0));
        Komut("tap Kaydet", "Bugün 0/10 âyet");
        Assert.Equal(new VirdHatirlatmaAyari(true, 20 * 60 + 30), ilerleme.HatirlatmaAyari);

        Host.Git("vird-ayar");
        Komut("tap Sayfa");
        Komut("type MiktarKutusu 2");
        // Saving a page goal replaces the verse goal.
        Komut("tap Kaydet", "Bugün 0/2 sayfa");
        Okuyucu(gorunum: 1);
        Komut("tap Fâtiha", "1. Fâtiha  ·  sayfa 1");
        // One page turned in page view counts as one read page: 1/2.
        await Bas("Sonraki sayfa", "2. Bakara  ·  sayfa 2");
        Assert.Contains("Bugün 1/2 sayfa", AnaSayfa());

        Host.Git("vird-ayar");
        Komut("tap Hedefi kaldır", "Günlük vird hedefi koy");
        // Removing the goal leaves the service with no goal.
        Assert.Null(ilerleme.Hedef);
    }
}
