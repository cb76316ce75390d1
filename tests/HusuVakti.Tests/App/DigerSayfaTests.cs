// Hadith and dua, religious days, qibla, kaza, reminders and About, run in the started app as a
// user runs them: routes, taps, typing, switches and the compass heading; the tray's reminder and
// greeting sources through the app's own services.
using HusuVakti.App.Models;
using HusuVakti.App.Pages;
using HusuVakti.App.Services;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Kible;
using HusuVakti.Core.Namaz;
using Microsoft.Extensions.DependencyInjection;

namespace HusuVakti.Tests;

[Collection("Uygulama")]
public class DigerSayfaTests(Uygulama uygulama)
{
    private static readonly SeciliKonum Istanbul = new(1, "İstanbul", 41.01, 28.98, "Europe/Istanbul");

    private HusuVakti.MauiHost.Host Host => uygulama.Host;
    private T Servis<T>() where T : notnull => Host.Services.GetRequiredService<T>();
    private void Komut(string satir) => Host.Komut(satir, yazdir: false);
    private string Ekran() => Host.Goster();

    private static T Ui<T>(Func<T> is_) => MainThread.InvokeOnMainThreadAsync(is_).GetAwaiter().GetResult();
    private static void Ui(Action is_) => MainThread.InvokeOnMainThreadAsync(is_).GetAwaiter().GetResult();
    private T Ad<T>(string ad) where T : Element => Ui(() => Host.GorunenSayfa!.FindByName<T>(ad));

    /// <summary>Pushes a page the test builds (with its own clock or data) as Shell pushes a route.</summary>
    private Page Ac(Func<Page> sayfa)
    {
        MainThread.BeginInvokeOnMainThread(() => _ = Shell.Current.Navigation.PushAsync(sayfa()));
        Komut("show");
        return Host.GorunenSayfa!;
    }

    private string[] Cikti() { lock (uygulama.Cikti) return uygulama.Cikti.ToArray(); }

    [Fact]
    public void HadithBrowser_ListSearchDetailCommentaryNeighboursAndBack()
    {
        // The shipped hadis.db3, through the route the home page's Hadis button takes.
        var hatalar = Host.Hatalar.Count;
        var sayfa = Host.Git("hadis");

        var liste = Ekran();
        Assert.Contains("Hadis havuzu — 10 hadis", liste);
        Assert.Contains("- 9 · Kolaylaştırın, güçleştirmeyin;", liste);
        Komut("type AramaKutusu ilim");   // the source is searched too, folded
        Assert.Contains("- 9 · Kolaylaştırın", Ekran());
        Assert.DoesNotContain("Ameller", Ekran());
        Komut("type AramaKutusu ");

        Komut("tap Ameller ancak niyetlerle");
        var detay = Ekran();
        Assert.Contains("Hadîs-i Şerîf\nSahih\nإِنَّمَا الْأَعْمَالُ بِالنِّيَّاتِ", detay);
        Assert.Contains("Kaynak: Buhârî, Bed'ü'l-vahy (1)", detay);
        Assert.DoesNotContain("bu hadisle açar", detay);
        Komut("tap Şerhi göster ▾");
        Assert.Contains("bu hadisle açar", Ekran());
        Komut("tap Şerhi gizle ▴");
        Assert.DoesNotContain("bu hadisle açar", Ekran());

        Komut("tap ← Önceki");        // the first has no previous: it stays
        Assert.Contains("Ameller ancak niyetlerle", Ekran());
        Komut("tap Sonraki →");
        Komut("tap Sonraki →");
        detay = Ekran();
        Assert.Contains("Kaynak: Buhârî, Îmân (13)", detay);
        Assert.DoesNotContain("Şerhi göster", detay);   // no commentary, no button
        Komut("tap ← Önceki");
        Assert.Contains("Kaynak: Buhârî, Îmân (10)", Ekran());

        Komut("back");                 // back from the detail is back to the list
        Assert.Contains("Hadis havuzu — 10 hadis", Ekran());
        Komut("back");
        Assert.NotSame(sayfa, Host.GorunenSayfa);
        Assert.Equal(hatalar, Host.Hatalar.Count);
    }

    [Fact]
    public void DuaBrowser_OpensARecordFromItsRoute()
    {
        var sayfa = Host.Git("hadis?kaynak=dua&id=6");

        var detay = Ekran();
        Assert.Contains("=== Dua ve Zikirler ===", detay);
        Assert.Contains("أَسْتَغْفِرُ اللَّهَ", detay);
        Assert.Contains("Kaynak: Müslim, Zikir (2702)", detay);
        Komut("tap Sonraki →");
        Assert.Contains("Allâhümme salli", Ekran());
        Komut("tap ← Liste");
        Assert.Contains("Dua/zikir havuzu — 12 kayıt", Ekran());
        Komut("type AramaKutusu bakara");
        Assert.Contains("- 12 · Âyetü'l-Kürsî", Ekran());
        Komut("back");
        Assert.NotSame(sayfa, Host.GorunenSayfa);
    }

    [Fact]
    public void ReligiousDays_NextDayPastDimmedAndBothConverters()
    {
        // The page's "today" is its clock's: 18 March 2026 in Istanbul, the day before Arefe.
        Ac(() => new DiniGunlerSayfasi(Fixtures.Clock(Fixtures.Instant("2026-03-18T09:00:00Z"))));

        var ekran = Ekran();
        Assert.Contains("Arefe\n19 Mart 2026 Perşembe · 30 Ramazan 1447\n1 gün kaldı", ekran);
        Assert.Contains("2026 DİNİ GÜNLERİ", ekran);
        var satirlar = Ui(() => Ad<VerticalStackLayout>("Liste").Children.OfType<Border>()
            .Select(b => (((Label)((Layout)b.Content!).Children[0]).Text, b.Opacity)).ToList());
        Assert.Equal(18, satirlar.Count);
        Assert.Equal(["Mirac Kandili", "Berat Kandili", "Ramazan Başlangıcı", "Kadir Gecesi"],
            satirlar.Where(s => s.Opacity < 1).Select(s => s.Text));

        // Both converters start at today.
        Assert.Contains("MiladiSecici: 2026-03-18\n29 Ramazan 1447", ekran);
        Assert.Contains("HicriYilKutusu: 1447\n18 Mart 2026 Çarşamba", ekran);
        Komut("set MiladiSecici 2027-03-09");
        Assert.Contains("MiladiSecici: 2027-03-09\n1 Şevval 1448", Ekran());
        Komut("pick HicriAySecici 0");
        Komut("pick HicriGunSecici 9");
        Komut("type HicriYilKutusu 1448");
        Assert.Contains("25 Haziran 2026 Perşembe", Ekran());   // Aşure in the list
        Komut("pick HicriAySecici 7");
        Komut("pick HicriGunSecici 29");
        Komut("type HicriYilKutusu 1447");
        Assert.Contains("Geçersiz Hicri tarih.", Ekran());       // Şaban 1447 has 29 days
        Komut("type HicriYilKutusu -1");
        Assert.Contains("Gün, ay ve yıl seç.", Ekran());
        Komut("back");

        // A year the list does not hold says so and shows no next day.
        Ac(() => new DiniGunlerSayfasi(Fixtures.Clock(Fixtures.Instant("2028-06-01T09:00:00Z"))));
        ekran = Ekran();
        Assert.Contains("Liste henüz yayımlanmadı", ekran);
        Assert.Contains("2028 yılı listesi Diyanet tarafından henüz yayımlanmadı.", ekran);
        Assert.Empty(Ui(() => Ad<VerticalStackLayout>("Liste").Children));
        Komut("back");
    }

    [Fact]
    public void Qibla_WithoutLocationOffersIt_ThenBearingAndArrowFollowTheHeading()
    {
        Ui(() => { foreach (var k in new[] { "konum.id", "konum.ad", "konum.lat", "konum.lon", "konum.timezone" }) Preferences.Default.Remove(k); });
        Host.Git("kible");
        var ekran = Ekran();
        Assert.Contains("Kıble yönü için önce konum seçmelisin.", ekran);
        Assert.DoesNotContain("Kâbe yönü:", ekran);

        Komut("tap Konum Seç");
        Assert.IsType<KonumAramaSayfasi>(Host.GorunenSayfa);
        Komut("type AramaKutusu Ankara");
        Komut("tap Ankara · Ankara · TR");   // chosen: back on the qibla page, with the compass on
        Assert.IsType<KiblePusulasiSayfasi>(Host.GorunenSayfa);
        Assert.Contains("Kâbe yönü: 160° (kuzeyden)", Ekran());
        var konum = new KonumDeposu().Getir()!;
        var kible = KibleHesaplayici.Bearing(konum.Lat, konum.Lon);
        var ok = Ad<VisualElement>("KibleOku");

        // Facing within 8° either way; a heading past the bearing turns the arrow back.
        (double fark, string durum)[] okumalar =
            [(60, "Telefonu çevir…"), (0, "✓ Kıbleye dönüksün"), (7.5, "✓ Kıbleye dönüksün"), (-7.5, "✓ Kıbleye dönüksün"),
             (-8.5, "Telefonu çevir…"), (-180, "Telefonu çevir…")];
        foreach (var (fark, durum) in okumalar)
        {
            Komut(FormattableString.Invariant($"heading {kible - fark}"));
            Assert.Equal(fark, Ui(() => ok.Rotation), 6);
            Assert.Contains(durum, Ekran());
        }
        Komut("back");
        Assert.False(Ui(() => Compass.Default.IsMonitoring));
    }

    [Fact]
    public void Kaza_CountsTotalVitirLastSevenDays_KeptOnDisk()
    {
        var namaz = Servis<NamazTakibi>();
        Ui(() =>
        {
            foreach (var v in Enum.GetValues<FarzVakti>()) { namaz.Kaza.Ayarla(v, 0); namaz.Defter.GeriAl(namaz.Defter.Bugun, v); }
            namaz.Defter.VitirAcik = false;
            namaz.Defter.Isaretle(namaz.Defter.Bugun, FarzVakti.Sabah);
            namaz.Kaydet();
        });
        Host.Git("kaza");
        var ekran = Ekran();
        Assert.Contains("TOPLAM KAZA\n0\n", ekran);
        Assert.EndsWith($"{DateTime.Now.ToString("ddd", new System.Globalization.CultureInfo("tr-TR"))}\n1/5\n", ekran);

        Komut("tap Kıldım");                  // nothing owed: Sabah's "Kıldım" is disabled
        Assert.Contains("kazaBorcSabah: 0", Ekran());
        Komut("tap +"); Komut("tap +"); Komut("tap +"); Komut("tap −");
        Komut("type kazaBorcOgle 12");
        Komut("type kazaBorcIkindi 1x");      // not a number: not saved
        Komut("tap Kıldım");
        ekran = Ekran();
        Assert.Contains("kazaBorcSabah: 1\n", ekran);
        Assert.Contains("TOPLAM KAZA\n13\n", ekran);

        Komut("toggle VitirAnahtari");
        Komut("type kazaBorcVitir 2");
        ekran = Ekran();
        Assert.Contains("TOPLAM KAZA\n15\n", ekran);
        Assert.EndsWith("\n1/6\n", ekran);
        Komut("toggle VitirAnahtari");
        Assert.Contains("TOPLAM KAZA\n13\n", Ekran());
        Assert.DoesNotContain("kazaBorcVitir", Ekran());
        Komut("back");

        // What a restart reads back from the data folder.
        var okunan = new NamazTakibi(new JsonNamazDeposu(Path.Combine(uygulama.Veri, "namaz.json")), new SystemClock());
        Assert.Equal((1, 12, 0, 2, false),
            (okunan.Kaza.Borc(FarzVakti.Sabah), okunan.Kaza.Borc(FarzVakti.Ogle), okunan.Kaza.Borc(FarzVakti.Ikindi),
             okunan.Kaza.Borc(FarzVakti.Vitir), okunan.Defter.VitirAcik));
    }

    [Fact]
    public async Task Reminders_SetOnTheirPage_SavedAndShownAgain()
    {
        await Servis<HatirlaticiServisi>().AyarlariKaydetAsync(HatirlaticiAyari.Varsayilanlar);
        await Servis<TebrikServisi>().AcikKaydetAsync(true);
        Host.Git("hakkinda");
        Komut("tap Hatırlatıcılar");
        Assert.Contains("SahurAnahtari: off\nTeheccüd", Ekran());

        // Each row shows its minutes once on; the first "+"/"−" shown is the row just switched on.
        Komut("toggle PazPerAnahtari"); Komut("tap +");
        Komut("toggle TeheccudAnahtari"); Komut("tap −"); Komut("tap −");
        Komut("toggle SahurAnahtari"); Komut("tap +");
        Komut("toggle SahurRamazanAnahtari");
        Komut("toggle TebrikAnahtari");
        var ekran = Ekran();
        Assert.Contains("Sahur\nAçık\nSahurAnahtari: on\n[−]\nimsaktan 95 dk önce", ekran);
        Assert.Contains("imsaktan 110 dk önce", ekran);
        Assert.Contains("imsaktan 65 dk önce", ekran);
        Assert.Contains("Dini gün ve cuma tebriği\nKapalı", ekran);
        Komut("tap Kaydet");
        Assert.IsType<HakkindaSayfasi>(Host.GorunenSayfa);

        Komut("tap Hatırlatıcılar");
        ekran = Ekran();
        Assert.Contains("SahurAnahtari: on\n[−]\nimsaktan 95 dk önce\n[+]\nYalnız Ramazan'da\nSahurRamazanAnahtari: off", ekran);
        Assert.Contains("TeheccudAnahtari: on\n[−]\nimsaktan 110 dk önce", ekran);
        Assert.Contains("PazPerAnahtari: on\n[−]\nimsaktan 65 dk önce", ekran);
        Assert.Contains("TebrikAnahtari: off", ekran);
        Assert.False(Servis<TebrikServisi>().Acik);
        Komut("back"); Komut("back");
    }

    [Fact]
    public async Task Reminders_DueAsTheTrayAsks_MinutesBeforeImsakOnTheirDays()
    {
        Ui(() => new KonumDeposu().Kaydet(Istanbul));
        var servis = Servis<HatirlaticiServisi>();
        await servis.AyarlariKaydetAsync(
        [
            new(HatirlaticiTuru.Sahur, true, 90, true),
            new(HatirlaticiTuru.Teheccud, true, 120, false),
            new(HatirlaticiTuru.PazartesiPersembeOrucu, true, 60, false),
        ]);
        static string Yerel(PlanliBildirim p) =>
            $"{TimeZoneInfo.ConvertTime(p.An, Fixtures.Istanbul):MM-dd HH:mm} {p.Baslik}: {p.Metin}";

        // Thursday 17 December 2026, 01:00 in Istanbul, in Receb: no sahur; the fast only on Thursday.
        var son = Fixtures.Instant("2026-12-17T01:00:00+03:00");
        Assert.Equal(
        [
            "12-17 04:44 Teheccüd: Teheccüd vakti yaklaşıyor — imsak 06:44",
            "12-17 05:44 Pazartesi/Perşembe orucu: Perşembe günü — imsak 06:44",
            "12-18 04:44 Teheccüd: Teheccüd vakti yaklaşıyor — imsak 06:44",
        ], (await servis.TetikleriHesaplaAsync(son)).OrderBy(p => p.An).Select(Yerel));
        await servis.AyarlariKaydetAsync(HatirlaticiAyari.Varsayilanlar);
    }

    [Fact]
    public async Task Greetings_AsTheTrayAsks_OnceFrom0900OnTheirDay()
    {
        Ui(() => { new KonumDeposu().Kaydet(Istanbul); Preferences.Default.Remove("tebrik.damga"); });
        await Servis<TebrikServisi>().AcikKaydetAsync(true);
        Task<Tebrik?> Saatte(string an) =>
            new TebrikServisi(Servis<DiniGunKaynagi>(), new KonumDeposu(), Fixtures.Clock(Fixtures.Instant(an))).SimdiGosterilecekAsync();

        var bayram = await Saatte("2027-03-09T09:00:00+03:00");
        Assert.Equal(("Ramazan Bayramı", "Ramazan Bayramınız mübarek olsun"), (bayram?.Baslik, bayram?.Metin));
        Servis<TebrikServisi>().DamgaVur(bayram!.Gun);              // the tray stamps what it showed
        Assert.Null(await Saatte("2027-03-09T15:00:00+03:00"));
        Assert.Equal("Cuma", (await Saatte("2026-12-18T10:00:00+03:00"))?.Baslik);
        await Servis<TebrikServisi>().AcikKaydetAsync(false);
        Assert.Null(await Saatte("2026-12-18T10:00:00+03:00"));
    }

    [Fact]
    public void About_VersionSwitchesCreditsAndSocialLinks()
    {
        var bildirim = Servis<VakitBildirimServisi>();
        Ui(() => { bildirim.Acik = false; ArkaplanAyarlari.Acik = true; });
        try
        {
            Host.Git("hakkinda");
            var ekran = Ekran();
            Assert.Matches(@"\nSürüm \d+\.\d+\.\d+\n", ekran);
            Assert.Contains("ArkaplanAnahtari: on", ekran);
            Assert.Contains("BildirimAnahtari: off", ekran);

            // Prayer-time notifications: the switch feeds what the tray asks at each prayer time.
            var gun = new HusuVakti.Core.Models.GunlukVakitler(Fixtures.Day("2026-12-17"),
                Fixtures.Time("06:44"), Fixtures.Time("08:17"), Fixtures.Time("13:05"), Fixtures.Time("15:23"), Fixtures.Time("17:43"), Fixtures.Time("19:10"));
            Assert.Empty(bildirim.TetikleriHesapla(gun, Fixtures.Istanbul));
            Komut("toggle BildirimAnahtari");
            Assert.True(bildirim.Acik);
            var tetikler = bildirim.TetikleriHesapla(gun, Fixtures.Istanbul);
            var ogle = Fixtures.Instant("2026-12-17T13:05:00+03:00");
            Assert.Equal(["Öğle vakti"], VadesiGelenler.Bul(tetikler, ogle.AddSeconds(-20), ogle.AddSeconds(10)).Select(t => t.Baslik));
            Komut("toggle ArkaplanAnahtari");
            Assert.False(ArkaplanAyarlari.Acik);
            Komut("toggle ArkaplanAnahtari");
            Assert.True(ArkaplanAyarlari.Acik);

            var once = Cikti().Length;
            Komut("tap Arapça yazı tipi: Amiri");
            Assert.Contains("~ open https://github.com/aliftype/amiri", Cikti()[once..]);

            // The social icons, named by what they say to a screen reader.
            once = Cikti().Length;
            Komut("tap YouTube'da Huşû Vakti'yi izle");
            Assert.Contains("~ open https://www.youtube.com/@husuVakti", Cikti()[once..]);
            Komut("back");
        }
        finally { Ui(() => { bildirim.Acik = false; ArkaplanAyarlari.Acik = true; }); }
    }
}
