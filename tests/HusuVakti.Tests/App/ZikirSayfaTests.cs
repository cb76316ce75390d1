// The dhikr jobs run in the started app as a user runs them: the list page (zikirler), the counter
// (zikir-sayac), the prepared section, bulk import and the home page's Zikirmatik button. Each test
// makes the dhikrs it needs under its own names; the app and its zikir.json are shared.
using HusuVakti.App.Models;
using HusuVakti.App.Pages;
using HusuVakti.App.Services;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Zikir;
using HusuVakti.MauiHost;
using Microsoft.Extensions.DependencyInjection;

namespace HusuVakti.Tests;

[Collection("Uygulama")]
public class ZikirSayfaTests(Uygulama uygulama)
{
    /// <summary>
    /// The service is resolved from the app's container on each use. The tests add, find and delete
    /// data through it, and expect the pages to show the change.
    /// </summary>
    private Host Host => uygulama.Host;
    private ZikirServisi Servis => Host.Services.GetRequiredService<ZikirServisi>();

    [Fact]
    public void Counter_TapUndoResetAndRestore_RoundsAndToday_KeptAfterRestart()
    {
        // With target 3, four taps complete one round and start the next. The counter then shows
        // count 1, round 1, left 3−1=2 and today 4.
        var zikir = Servis.ZikirEkle("Sayaç zikri", 3, null);
        Host.Git("zikirler");
        Komut("tap Sayaç zikri");
        Assert.IsType<ZikirSayacSayfasi>(Host.GorunenSayfa);

        for (var i = 0; i < 4; i++) Komut("tap DokunmaAlani");
        Assert.Equal(("1", "1", "2", "4"), Sayac());            // count, round, left, today
        // Undo removes the fourth tap: count 0, left 3, today 3. The round stays 1 because the
        // undone tap came after the round closed.
        Komut("tap Geri al");
        Assert.Equal(("0", "1", "3", "3"), Sayac());

        // Reset clears count and round but keeps today's total of 3.
        Komut("tap Sıfırla");
        Assert.Equal(("0", "0", "3", "3"), Sayac());
        Komut("tap Geri döndür");
        Assert.Equal(("0", "1", "3", "3"), Sayac());
        Komut("tap Sıfırla");
        // Waiting 8.5 s lets the button text go back from the restore label to Sıfırla. The next
        // tap then builds on the reset state: count 1, round 0, today 4.
        Komut("wait 8.5");                                       // the restore window closes
        Assert.Equal("Sıfırla", Yazi("SifirlaDugme"));
        Komut("tap DokunmaAlani");
        Assert.Equal(("1", "0", "2", "4"), Sayac());

        Komut("back");                                           // leaving saves zikir.json
        Assert.IsType<ZikirListesiSayfasi>(Host.GorunenSayfa);
        Assert.Contains("Sayaç zikri · Hedef 3 · bugün 4", Satirlar());
        // A new service with the real clock reads only what was written to zikir.json when the
        // counter page was left.
        var yeniden = new ZikirServisi(new SystemClock());        // the app started again
        var sayac = yeniden.SayacAl(yeniden.ZikirBul(zikir.Id)!);
        Assert.Equal((1, 0, 4L), (sayac.Sayim, sayac.Tur, yeniden.Bugun(zikir.Id)));
    }

    [Fact]
    public void AutoCounter_LearnedTempoSuggested_RunsAtThatTempoAndStopsAtTheTarget()
    {
        Servis.ZikirEkle("Otomatik zikir", 5, null);
        Host.Git("zikirler");
        Komut("tap Otomatik zikir");

        // Five taps at the host's command pace fill the target of 5. They also give the page a
        // measured tempo to offer, written with a decimal comma, for example ~0,6 sn.
        for (var i = 0; i < 5; i++) Komut("tap DokunmaAlani"); // a steady hand: about one tap per command
        Assert.Matches(@"Tempon ~\d,\d sn — otomatiğe geç\?", Host.Goster());
        Komut("tap Geç");
        Assert.Equal("Duraklat", Yazi("OtomatikBaslatDugme"));
        Assert.StartsWith("Otomatik · ", Yazi("DurumEtiketi"));
        // The stored tempo must fall in 300–900 ms, so it cannot be the 1000 ms default.
        Assert.InRange(Preferences.Default.Get("zikir.tempoMs", 0), 300, 900);  // the hand's tempo, not the 1 s default

        Komut("wait 4");
        // In 4 s the automatic counter adds five taps and stops at the target: count 0, round 2,
        // left 5, today 10.
        Assert.Equal(("0", "2", "5", "10"), Sayac());            // five more by itself, then it stops
        Assert.Equal("Başlat", Yazi("OtomatikBaslatDugme"));
        Komut("tap OtomatikBaslatDugme");
        // The first tap starts the automatic counter again and the second pauses it. The count
        // read next must then stay the same over 1.5 s.
        Komut("tap OtomatikBaslatDugme");                        // pause
        Assert.Equal("Devam", Yazi("OtomatikBaslatDugme"));
        var sayim = Yazi("SayimEtiketi");
        Komut("wait 1.5");
        Assert.Equal(sayim, Yazi("SayimEtiketi"));
        Komut("back");
    }

    [Fact]
    public async Task CounterTextCard_DuaText_PreparedVerse_LinkedVerses_AndTheNote()
    {
        // The note section starts closed, so the note text stays hidden until its header is
        // tapped.
        Preferences.Default.Set("zikir.notAcik", false);
        // Dua 6 is the entry whose text and source the card shows below. The last argument is the
        // personal note.
        var dua = Servis.ZikirEkle("Dualı zikir", 33, 6, null, "İkindiden sonra");
        var bagli = Servis.ZikirEkle("Bağlı zikir", 3, 6, new KuranBagi(112, 1, 4));
        var hazir = (await Host.Services.GetRequiredService<HazirZikirSaglayici>().GetAsync())!;
        var kursi = Servis.HazirZikirEkle(hazir.Secenekler.Zikirler.Single(z => z.Anahtar == "ayetel-kursi"));

        Host.Git(ZikirYolu.ListedenZikir(dua.Id));
        // The card's text loads off the UI thread, so the test polls until the source label
        // exists.
        Bekle(() => Yazi("MetinKaynak") is not null);
        Assert.Contains("Estağfirullah. Allah'tan bağışlanma dilerim.", Host.Goster());
        Assert.Equal("Kaynak: Müslim, Zikir (2702)", Yazi("MetinKaynak"));
        Assert.DoesNotContain("İkindiden sonra", Host.Goster());
        Komut("tap Kişisel not ▾");
        Assert.Contains("İkindiden sonra", Host.Goster());
        Assert.DoesNotContain("[Okuyucuda aç]", Host.Goster());

        // The prepared verse shows its catalogue source and a reader link. It has no personal
        // note, so there is no note header.
        Host.Git(ZikirYolu.ListedenZikir(kursi.Id));               // the catalogue's verse, not the dua row
        Bekle(() => Yazi("MetinKaynak") is not null);
        Assert.StartsWith("Bakara 255", Yazi("MetinKaynak"));
        Assert.Contains("[Okuyucuda aç]", Host.Goster());
        Assert.DoesNotContain("Kişisel not", Host.Goster());

        // This dhikr has both dua 6 and the link to 112:1–4. The card must show the verse range
        // and no dua text.
        Host.Git(ZikirYolu.ListedenZikir(bagli.Id));               // a Quran link wins over its dua
        Bekle(() => Yazi("MetinKaynak") is not null);
        var ekran = Host.Goster();
        Assert.Equal("İhlâs 1–4", Yazi("MetinKaynak"));
        Assert.DoesNotContain("Estağfirullah", ekran);
        Komut("tap Okuyucuda aç");
        Assert.IsType<KuranOkuyucuSayfasi>(Host.GorunenSayfa);
        Komut("back");
    }

    [Fact]
    public void List_AddEditDelete_TargetsDuaVerseAndNote_EmptyNameRefused()
    {
        ListeyiAc();
        Komut("tap Zikir ekle");
        // Saving with an empty name must be refused with a message, and the editor stays open.
        Komut("tap Kaydet");
        Assert.Equal("Zikre bir ad yaz.", Yazi("ZikirHata"));

        Komut("type ZikirAdGirdisi Liste zikri");
        Komut("pick HedefSecici 1");                              // 99
        Komut("tap Dua seç");
        Komut("type DuaAramaGirdisi bağışlanma");
        Komut("tap Estağfirullah. Allah'tan");
        // The label first reads "Kayıt bağlı", so the test waits until the chosen dua's text has
        // replaced it.
        Bekle(() => Yazi("BagliDuaEtiketi") != "Kayıt bağlı");
        Assert.Equal("Estağfirullah. Allah'tan bağışlanma dilerim.", Yazi("BagliDuaEtiketi"));
        Komut("type NotGirdisi Sabah namazından sonra");
        Komut("tap Kaydet");
        Assert.Contains("Liste zikri · Hedef 99 · bugün 0 · not var", Satirlar());
        var zikir = Servis.Zikirler().Single(z => z.Ad == "Liste zikri");
        Assert.Equal((6, "Sabah namazından sonra"), (zikir.DuaId, zikir.KisiselNot));

        // Every row has edit and delete buttons with the same text, so the button is picked by its
        // semantic description.
        Dokun(b => SemanticProperties.GetDescription(b) == "Liste zikri düzenle");
        Assert.Equal("Liste zikri", Yazi("ZikirAdGirdisi"));
        Komut("pick HedefSecici 3");                              // custom
        Komut("type OzelHedefGirdisi 0");
        Komut("tap Kaydet");
        // A custom target of 0 is refused: the range is 1 to 99999.
        Assert.Equal("Özel hedef 1 ile 99999 arasında bir sayı olmalı.", Yazi("ZikirHata"));
        Komut("type OzelHedefGirdisi 250");
        Komut("pick SureSecici 112");
        Komut("type IlkAyetGirdisi 1");
        Komut("type SonAyetGirdisi 4");
        // Kaldır drops the linked dua. The saved dhikr then has no DuaId, only the Quran link
        // 112:1–4.
        Komut("tap Kaldır");
        Komut("tap Kaydet");
        Assert.Contains("Liste zikri · Hedef 250 · bugün 0 · İhlâs 1–4 · not var", Satirlar());
        zikir = Servis.ZikirBul(zikir.Id)!;
        Assert.Equal((null, new KuranBagi(112, 1, 4)), (zikir.DuaId, zikir.KuranBagi));

        Dokun(b => SemanticProperties.GetDescription(b) == "Liste zikri düzenle");
        Assert.Equal("250", Yazi("OzelHedefGirdisi"));
        Komut("pick HedefSecici 4");                              // unlimited
        // Surah index 0 clears the link, while index 112 chose surah 112 above.
        Komut("pick SureSecici 0");
        Komut("tap Kaydet");
        Assert.Contains("Liste zikri · Sınırsız · bugün 0 · not var", Satirlar());
        Assert.Null(Servis.ZikirBul(zikir.Id)!.KuranBagi);

        // The answer is queued before the tap, so the delete confirmation dialog takes "Sil"
        // instead of its last button.
        uygulama.Cevaplar.Enqueue("Sil");
        Dokun(b => SemanticProperties.GetDescription(b) == "Liste zikri sil");
        Assert.Null(Servis.ZikirBul(zikir.Id));
        Assert.DoesNotContain(Satirlar(), s => s.StartsWith("Liste zikri"));
    }

    [Fact]
    public void Tesbihat_MadeFromTwoDhikrs_RunStepByStepInTheCounter()
    {
        var a = Servis.ZikirEkle("Tesbih A", 2, null);
        var b = Servis.ZikirEkle("Tesbih B", 1, null);
        Host.Git("zikirler");
        Komut("tap Tesbihat kur");
        Komut("type TesbihatAdGirdisi Deneme tesbihatı");
        // One Adım ekle gives the editor two step rows, since steps 0 and 1 are both picked next.
        Komut("tap Adım ekle");
        AdimSec(0, a.Id);
        AdimSec(1, b.Id);                                         // each step takes its dhikr's target
        Komut("tap Kaydet");
        // The summary joins the step targets taken from the dhikrs: 2 + 1.
        Assert.Contains("Deneme tesbihatı · 2 adım · 2 + 1", Satirlar());

        Komut("tap Deneme tesbihatı");
        Assert.Equal("Adım 1/2 · Tesbih A", Yazi("AltBaslik"));
        Komut("tap DokunmaAlani");
        Komut("tap DokunmaAlani");
        // Two taps fill step 1's target of 2 and move the counter to step 2. The count starts
        // there at 0, and the round field shows the step as 2/2.
        Assert.Equal(("Adım 2/2 · Tesbih B", "0", "2/2"), (Yazi("AltBaslik"), Yazi("SayimEtiketi"), Yazi("IstatistikTurDeger")));
        Komut("tap Geri al");
        // Undo crosses back into step 1 with its count at 1.
        Assert.Equal(("Adım 1/2 · Tesbih A", "1"), (Yazi("AltBaslik"), Yazi("SayimEtiketi")));
        Komut("tap DokunmaAlani");
        Komut("tap DokunmaAlani");
        // One tap closes step 1 again, and one more fills step 2's target of 1.
        Assert.Equal("Tesbihat tamamlandı", Yazi("DurumEtiketi"));
        Komut("tap DokunmaAlani");                               // a finished tesbihat counts no more
        // Today's totals count only the taps that stayed: A has 2 after the undo and B has 1. The
        // tap after completion adds nothing.
        Assert.Equal((2L, 1L), (Servis.Bugun(a.Id), Servis.Bugun(b.Id)));

        Komut("back");
        var yeniden = new ZikirServisi(new SystemClock());
        // The completed state must survive a restart, read from the saved file by a new service.
        var sira = yeniden.TesbihatSirasiAl(yeniden.Tesbihatlar().Single(t => t.Ad == "Deneme tesbihatı"));
        Assert.True(sira.Tamamlandi);
    }

    [Fact]
    public void Prepared_DhikrAndPrayerTesbihat_AddedFromTheCatalogue()
    {
        // Catalogue items added by earlier runs are deleted first, so each can be added once and
        // found with Single.
        foreach (var z in Servis.Zikirler().Where(z => z.HazirAnahtar == "estagfirullah")) Servis.ZikirSil(z.Id);
        foreach (var t in Servis.Tesbihatlar().Where(t => t.HazirAnahtar == "namaz-tesbihati")) Servis.TesbihatSil(t.Id);
        ListeyiAc();
        Assert.Contains("HAZIR ZİKİRLER", Host.Goster());
        Assert.Contains("Kaynak: Müslim, Zikir (2702)", Host.Goster());

        Dokun(b => SemanticProperties.GetDescription(b) == "Estağfirullah zikirlerime ekle");
        var zikir = Assert.Single(Servis.Zikirler(), z => z.HazirAnahtar == "estagfirullah");
        Assert.Equal(("Estağfirullah", 100, 6), (zikir.Ad, zikir.Hedef, zikir.DuaId));
        Assert.Contains("Estağfirullah · Hedef 100 · bugün 0", Satirlar());
        // Once added, the catalogue entry's add button is hidden, and hidden buttons are not
        // listed by Dugmeler.
        Assert.DoesNotContain(Dugmeler(), b => SemanticProperties.GetDescription(b) == "Estağfirullah zikirlerime ekle");

        Dokun(b => SemanticProperties.GetDescription(b) == "Namaz tesbihatı tesbihatlarıma ekle");
        Assert.Contains("Namaz tesbihatı · 4 adım · 33 + 33 + 33 + 1", Satirlar());
        var tesbihat = Assert.Single(Servis.Tesbihatlar(), t => t.HazirAnahtar == "namaz-tesbihati");
        // Each step of the prayer tesbihat points to a dhikr made from its own catalogue key, in
        // this order.
        Assert.Equal(["subhanallah", "elhamdulillah", "allahuekber", "tesbihat-tevhidi"],
            tesbihat.Adimlar.Select(s => Servis.ZikirBul(s.ZikirId)!.HazirAnahtar));
    }

    [Fact]
    public void BulkImport_PreviewShowsSkippedLinesAndReasons_ThenAdds()
    {
        // A dhikr with this name already exists, so the second pasted line must be skipped as
        // already listed.
        Servis.ZikirEkle("Toplu mevcut", null, null);
        ListeyiAc();
        Komut("tap Toplu ekle");
        // The host types only one line, so the multi-line text is set directly on the UI thread.
        // Ui then runs "show" to render it.
        Ui(() => { Sayfa<Page>().FindByName<Editor>("IceAktarMetin").Text =    // pasted: the host types one line
            "Toplu bir 33\nToplu mevcut\n\nToplu iki | 7\ntoplu iki\nToplu üç [Kuran 2:400]\nToplu dört [Kuran 112:1-4]"; });
        Komut("tap Önizle");
        var ekran = Host.Goster();
        Assert.Contains("3 zikir eklenecek (hedefli: 2) · 3 satır atlandı", ekran);
        Assert.Contains("2. satır atlandı (listede zaten var): Toplu mevcut", ekran);
        Assert.Contains("5. satır atlandı (metinde tekrar): toplu iki", ekran);
        Assert.Contains("6. satır atlandı (Kur'an bağı geçersiz): Toplu üç [Kuran 2:400]", ekran);
        Assert.Contains("Toplu dört — sınırsız · İhlâs 1–4", ekran);

        // Other buttons are also titled Ekle. The one wanted sits in a layout that shares the
        // import editor's parent.
        Dokun(b => b.Text == "Ekle" && b.Parent?.Parent == Sayfa<Page>().FindByName<Editor>("IceAktarMetin").Parent);
        Assert.Equal("3 zikir eklendi", Yazi("IceAktarBilgi"));
        Assert.Contains("Toplu iki · Hedef 7 · bugün 0", Satirlar());
        Assert.Contains("Toplu bir 33 · Hedef 33 · bugün 0", Satirlar());
        Assert.Equal(new KuranBagi(112, 1, 4), Servis.Zikirler().Single(z => z.Ad == "Toplu dört").KuranBagi);
    }

    [Fact]
    public void ZikirmatikButton_OpensTheListThenTheLastCounterOrTesbihat()
    {
        // The home page is given a saved place before it is opened.
        new KonumDeposu().Kaydet(new SeciliKonum(1, "İstanbul", 41.01, 28.98, "Europe/Istanbul"));
        var zikir = Servis.ZikirEkle("Ana sayfa zikri", 33, null);
        Servis.AktifZikirId = null;
        // With no active dhikr and no last tesbihat, Zikirmatik has nothing to resume and opens
        // the list.
        Preferences.Default.Remove(ZikirGiris.AnahtarSonTesbihat);
        Host.Git("//MainPage");
        Komut("tap Zikirmatik");
        Assert.IsType<ZikirListesiSayfasi>(Host.GorunenSayfa);

        Komut("tap Ana sayfa zikri");
        Host.Git("//MainPage");
        Komut("tap Zikirmatik");
        // Opening the counter from the list made this the active dhikr, so Zikirmatik now goes
        // straight to it with its count at 0.
        Assert.Equal(("Ana sayfa zikri", "0"), (Yazi("AdEtiketi"), Yazi("SayimEtiketi")));
        Komut("back");
        Assert.IsType<ZikirListesiSayfasi>(Host.GorunenSayfa);    // the counter opens over the list

        var tesbihat = Servis.TesbihatKaydet(null, "Ana sayfa tesbihatı", [new TesbihatAdimi(zikir.Id, 3)]);
        Host.Git("zikirler");
        Komut("tap Ana sayfa tesbihatı");
        Host.Git("//MainPage");
        Komut("tap Zikirmatik");
        // The tesbihat opened last takes precedence over the active dhikr.
        Assert.Equal("Ana sayfa tesbihatı", Yazi("AdEtiketi"));

        Servis.TesbihatSil(tesbihat.Id);                          // a deleted tesbihat gives way to the dhikr
        Host.Git("//MainPage");
        Komut("tap Zikirmatik");
        Assert.Equal("Ana sayfa zikri", Yazi("AdEtiketi"));
        // Returning home leaves the shell on its main page for the next test.
        Host.Git("//MainPage");
    }

    // — the touches and readings the tests need —

    private void Komut(string satir) => Host.Komut(satir, yazdir: false);

    /// <summary>Waits for what a page loads from its databases off the UI thread (the host settles
    /// only the UI thread's own work).</summary>
    private void Bekle(Func<bool> kosul)
    {
        // Polls for up to 50 × 0.1 s, about 5 s, and then returns quietly. The assertion that
        // follows decides the outcome.
        for (var i = 0; i < 50 && !kosul(); i++) Komut("wait 0.1");
    }

    /// <summary>The list page with its surah list and prepared section loaded.</summary>
    private void ListeyiAc()
    {
        Host.Git("zikirler");
        // 115 items means the 114 surahs plus the item at index 0, which clears a link. The
        // prepared section becomes visible only after its catalogue has loaded.
        Bekle(() => Ui(() => Sayfa<Page>().FindByName<Picker>("SureSecici").Items.Count == 115 && Sayfa<Page>().FindByName<View>("HazirBolum").IsVisible));
    }

    /// <summary>
    /// Blocks the test thread until the UI thread has run the code. The Action form also runs
    /// "show" so the host settles and redraws after a change.
    /// </summary>
    private T Ui<T>(Func<T> is_) => MainThread.InvokeOnMainThreadAsync(is_).GetAwaiter().GetResult();
    private void Ui(Action is_) { MainThread.InvokeOnMainThreadAsync(is_).GetAwaiter().GetResult(); Komut("show"); }

    /// <summary>
    /// Fails the test when the shown page is not a T.
    /// </summary>
    private T Sayfa<T>() where T : Page => Assert.IsAssignableFrom<T>(Host.GorunenSayfa);

    /// <summary>The text of a named label, button or entry on the shown page.</summary>
    private string Yazi(string ad) => Ui(() => Sayfa<Page>().FindByName(ad) switch
    {
        Label l => l.Text,
        Button b => b.Text,
        InputView g => g.Text,
        var e => throw new InvalidOperationException($"{ad}: {e}"),
    });

    /// <summary>Count, round (or step), left and today on the counter.</summary>
    private (string, string, string, string) Sayac() =>
        (Yazi("SayimEtiketi"), Yazi("IstatistikTurDeger"), Yazi("IstatistikKalanDeger"), Yazi("IstatistikBugunDeger"));

    /// <summary>The rows of the list page: title and summary joined.</summary>
    private List<string> Satirlar() => Ui(() =>
    {
        // Each child of the two row layouts is one row. Its labels are joined with " · ", so the
        // title and summary labels read like "Ad · Hedef 3 · bugün 4".
        var sayfa = Sayfa<Page>();
        return new[] { "ZikirSatirlari", "TesbihatSatirlari" }
            .SelectMany(ad => ((Layout)sayfa.FindByName(ad)).Children.Cast<IVisualTreeElement>())
            .Select(satir => string.Join(" · ", satir.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text)))
            .ToList();
    });

    /// <summary>
    /// Only visible buttons are listed, so a hidden button counts as absent.
    /// </summary>
    private List<Button> Dugmeler() => Ui(() => ((IVisualTreeElement)Sayfa<Page>()).GetVisualTreeDescendants()
        .OfType<Button>().Where(b => b.IsVisible).ToList());

    /// <summary>A tap on a button the host can't name: its row's buttons share their text.</summary>
    private void Dokun(Func<Button, bool> hangisi)
    {
        // Single throws when no button or more than one button matches, so the test fails at the
        // tap.
        var dugme = Dugmeler().Single(hangisi);
        Ui(() => dugme.SendClicked());
    }

    /// <summary>Picks a step's dhikr in the tesbihat editor; its code-built rows have no names.</summary>
    private void AdimSec(int adim, string zikirId)
    {
        // Each step row is a Grid holding exactly one Picker, and the step number selects the row.
        var secici = Ui(() => ((Layout)Sayfa<Page>().FindByName("AdimSatirlari")).Children
            .Select(s => ((Grid)s).Children.OfType<Picker>().Single()).ElementAt(adim));
        // The picker is assumed to list dhikrs in the same order as the service, so the dhikr's
        // position in the service's list is used as the picker index.
        var sira = Servis.Zikirler().Select(z => z.Id).ToList().IndexOf(zikirId);
        Ui(() => { secici.SelectedIndex = sira; });
    }
}
