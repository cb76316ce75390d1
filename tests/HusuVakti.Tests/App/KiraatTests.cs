// Recitation jobs through the reader, its player bar, the memorisation panel and the bulk download
// page, against the API stand-in's verse MP3s (built here as constant-bitrate MPEG-1 Layer III
// frames) and the MediaElement stand-in.
using System.Diagnostics;
using System.Globalization;
using HusuVakti.App.Controls;
using HusuVakti.App.Services;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

/// <summary>
/// Tests share one started app through the "Uygulama" collection, so they run one after another and
/// each leaves the shared player, preferences and files as later tests expect.
/// </summary>
[Collection("Uygulama")]
public class KiraatTests(Uygulama uygulama)
{
    /// <summary>
    /// 144 × 128000 / 44100 = 417.96, so each unpadded frame at this bitrate is 417 bytes; every
    /// fake verse file is a whole number of these frames.
    /// </summary>
    const int KareBayti = 417; // 0xFF 0xFB 0x90 0x64: MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, no padding

    /// <summary>
    /// Resolved from the app's service provider on each use, so the tests drive the same player the
    /// pages use.
    /// </summary>
    KiraatOynatici Oynatici => uygulama.Host.Services.GetRequiredService<KiraatOynatici>();
    /// <summary>
    /// The device-side folder where downloaded verse files and joined surah files are kept.
    /// </summary>
    string Kiraat => Path.Combine(uygulama.Veri, "kiraat");

    [Fact]
    public void SurahFromThePlayerBar_PlaysTheJoinedVerses_AndTheBarActsOnThePlayer()
    {
        // Frame counts become lengths as k × 417 × 8 / 128000 s: 80 → 2.085 s, 40 → 1.0425 s, 460
        // → 11.99 s.
        var kareler = new[] { 80, 40, 460 }; // ≈ 2.1 s, 1 s, 12 s
        // Surah 104 gets nine short verses so the next-surah button has something to play.
        SureSesleri(103, kareler);
        SureSesleri(104, Enumerable.Repeat(40, 9).ToArray());
        Hazirla(103, 104);
        Ac(103);
        // Errors counted before the run, so only errors raised by this test fail it at the end.
        var hatalar = uygulama.Host.Hatalar.Count;

        Komut("tap OynatButonu");
        // 80 + 40 + 460 = 580 frames = 15.1155 s, which the bar shows as 0:15.
        Bekle(s => s.Contains("Asr · 1. âyet") && s.Contains(" / 0:15"));
        // The verse times come from each verse file's length, with no tag to trim.
        var zamanlar = File.ReadAllLines(Path.Combine(Kiraat, "birlesik", "103_full.times"));
        // The integer product k × 417 × 8 is divided by a double, giving bytes × 8 / bitrate in
        // seconds.
        double Sn(int k) => k * KareBayti * 8 / 128000.0;
        // Expected starts 0, 2.085, 3.1275 and 15.1155 s; a leading '#' on a line is stripped
        // before parsing, and Yakin allows a 1e-6 tolerance.
        Assert.Equal(new[] { 0, Sn(80), Sn(120), Sn(580) }, zamanlar.Select(z => double.Parse(z.TrimStart('#'), CultureInfo.InvariantCulture)), new Yakin());
        // The highlight follows Position: the second verse's row shows it is playing.
        var sayfa = Bekle(s => s.Contains("Asr · 2. âyet"));
        // The playing verse's row shows the pause icon in place of the play icon.
        Assert.Contains("- 2 · [☆] · [⏸]", sayfa);

        // The expanded bar holds the seek, speed, repeat and stop buttons tapped below.
        Komut("tap GenisletButonu");
        // From somewhere in verse 2, ten seconds on passes 3.1275 s and lands in the long third
        // verse.
        Komut("tap 10 saniye ileri");
        Bekle(s => s.Contains("Asr · 3. âyet"));
        Komut("tap 10 saniye geri");
        Komut("tap 10 saniye geri");
        Bekle(s => s.Contains("Asr · 1. âyet"));

        // The same button pauses and resumes; a paused position must not move during the
        // half-second wait.
        Komut("tap OynatButonu");
        Assert.Equal(OynaticiDurumu.Duraklatildi, Oynatici.Durum);
        var konum = Oynatici.Konum;
        Komut("wait 0.5");
        Assert.Equal(konum, Oynatici.Konum);
        Komut("tap OynatButonu");
        Assert.Equal(OynaticiDurumu.Caliyor, Oynatici.Durum);

        // Select is deferred: the taps run only when ToArray enumerates, once per element,
        // recording the speed after each tap.
        var hizlar = Enumerable.Range(0, 4).Select(_ => { Komut("tap HizButonu"); return Oynatici.Hiz; });
        // Starting from 1×, four taps cycle through 1.25, 1.5, 0.75 and back to 1.0.
        Assert.Equal(new[] { 1.25, 1.5, 0.75, 1.0 }, hizlar.ToArray());
        Assert.Contains("[Hız 1×]", uygulama.Host.Goster());
        Komut("tap Tekrar");
        Assert.True(Oynatici.Tekrar);
        Komut("tap Tekrar");
        Assert.False(Oynatici.Tekrar);

        Komut("tap SonrakiSureButonu");
        // Both the header and the bar must name Hümeze, so the reader page moved along with the
        // player.
        Bekle(s => s.Contains("104. Hümeze") && s.Contains("Hümeze · "));
        Assert.Equal((104, OynaticiDurumu.Caliyor), (Oynatici.SureNo, Oynatici.Durum));
        Komut("tap OncekiSureButonu");
        Bekle(s => s.Contains("103. Asr") && s.Contains("Asr · "));

        // Stopping clears the player entirely, and the bar text disappears from the page.
        Komut("tap Durdur");
        Assert.False(Oynatici.Etkin);
        Assert.DoesNotContain("Asr · ", uygulama.Host.Goster());
        Assert.Equal(hatalar, uygulama.Host.Hatalar.Count);
    }

    [Fact]
    public void OneVerseFromItsRow_PlaysThatVerseOnly()
    {
        // Verses of 2.085, 2.085 and 10.425 s: the long third verse shows whether single-verse
        // mode stops early.
        SureSesleri(108, [80, 80, 400]);
        Hazirla(108);
        Ac(108);
        var calanlar = new List<int>();
        // Every verse the player reports is recorded from the player's thread, hence the lock.
        Oynatici.CalanAyetDegisti += (_, a) => { lock (calanlar) calanlar.Add(a); };

        // With several "▶" rows, the tap hits the first one shown; once it plays it shows "⏸", so
        // the next "▶" tap reaches row two.
        Komut("tap ▶"); // the first row's
        Bekle(s => s.Contains("- 1 · [☆] · [⏸]"));
        Komut("tap ▶"); // now the second row's
        Bekle(s => s.Contains("- 2 · [☆] · [⏸]") && s.Contains("Kevser · 2. âyet"));
        Assert.Equal(OynaticiKipi.TekAyet, Oynatici.Kip);

        // 80 frames = 2.085 s, shown as 0:02.
        Assert.Contains(" / 0:02", uygulama.Host.Goster()); // the bar spans the verse, not the surah
        // The player must end within 5 s, while verse 3 alone lasts about 10.4 s.
        Bekle(_ => !Oynatici.Etkin, 5); // well before the long third verse would end
        lock (calanlar) Assert.DoesNotContain(3, calanlar);
        Assert.DoesNotContain("[⏸]", uygulama.Host.Goster());
    }

    [Fact]
    public async Task SleepTimer_StopsARepeatingSurah_AtItsEnd_OrWhenTheMinutesAreUp()
    {
        // Four verses of 20 frames, about 0.52 s each, so one pass of the surah takes about 2.1 s.
        SureSesleri(112, [20, 20, 20, 20]);
        Hazirla(112);
        Ac(112);
        Komut("tap GenisletButonu");
        Komut("tap Tekrar"); // the surah would loop for ever
        // The queued text answers the choice prompt that the sleep button opens.
        uygulama.Cevaplar.Enqueue("Sûre bitince dur");
        Komut("tap UykuButonu");
        Assert.Contains("☾ Sûre sonu", uygulama.Host.Goster());
        Komut("tap OynatButonu");
        // With the timer set to the surah's end, the repeating surah stops after one pass and
        // reports Bitti.
        Bekle(_ => !Oynatici.Etkin);
        Assert.Equal(OynaticiDurumu.Bitti, Oynatici.Durum);
        // Once the timer has fired, the button returns to its unset label.
        Assert.Contains("[☾ Uyku]", uygulama.Host.Goster());
        // From the surah's end to minutes while playing: the repeating surah loops again.
        uygulama.Cevaplar.Enqueue("Sûre bitince dur");
        Komut("tap UykuButonu");
        Komut("tap OynatButonu");
        // Switching to minutes during playback lifts the end-of-surah stop, so after 3 s (more
        // than one pass) it is still playing.
        uygulama.Cevaplar.Enqueue("15 dakika");
        Komut("tap UykuButonu");
        Komut("wait 3");
        Assert.Equal(OynaticiDurumu.Caliyor, Oynatici.Durum);
        // Timer cancelled and player stopped on the UI thread, as the app's own calls run there.
        Ui(() => { Oynatici.UykuIptal(); Oynatici.Durdur(); });
        // Repeat was switched on above; switching it off here leaves the shared player as later
        // tests expect.
        Komut("tap Tekrar");
        Assert.False(Oynatici.Tekrar);

        // Minutes: the app's player on a clock the test moves on.
        var saat = new Saat();
        // A second player built from the app's services but with the test clock, so fifteen
        // minutes can pass at once.
        var sp = uygulama.Host.Services;
        var oynatici = new KiraatOynatici(sp.GetRequiredService<ISesKiraatSaglayici>(), sp.GetRequiredService<SesOnbellek>(),
            saat, sp.GetRequiredService<KuranIlerlemeServisi>(), sp.GetRequiredService<KuranSaglayiciFabrikasi>(),
            sp.GetRequiredService<TakipServisi>());
        // Repeat makes the surah loop, so only the timer can end this run.
        Ui(() => { oynatici.TekrarDegistir(); oynatici.UykuBaslat(TimeSpan.FromMinutes(15)); });
        // SureCalAsync reports with true that playback started.
        Assert.True(await MainThread.InvokeOnMainThreadAsync(() => oynatici.SureCalAsync(112)));
        Komut("wait 1.5");
        Assert.Equal(OynaticiDurumu.Caliyor, oynatici.Durum);
        // The test clock jumps past the timer's end; the player must then go idle and switch the
        // timer off.
        saat.UtcNow += TimeSpan.FromMinutes(15);
        Bekle(_ => oynatici.Durum == OynaticiDurumu.Durgun);
        Assert.Equal(UykuKipi.Kapali, oynatici.UykuKipi);
    }

    [Fact]
    public void OneSurahDownloadedInPageView_ShowsProgress_AndThenPlaysWithoutTheServer()
    {
        // Five verses of 10 frames, about 0.26 s each, to keep the download short.
        SureSesleri(113, [10, 10, 10, 10, 10]);
        Hazirla(113);
        Ac(113);
        Komut("tap Aa");
        // The download button is looked for in page view.
        Komut("tap Sayfa sayfa"); // page 604 also holds İhlâs and Nâs: 15 rows, Felak's 5 verses
        Bekle(s => s.Contains("113. Felak  ·  sayfa 604"));
        // The view choice is a saved preference; removing it keeps the next reader in verse view.
        Preferences.Remove("kuran.gorunum"); // the next reader opens in verse view
        var dugme = Ui(() => uygulama.Host.GorunenSayfa!.FindByName<Button>("SureIndirButonu"));
        var metinler = new List<string>();
        // The button's progress text is replaced quickly, so every change is recorded for the
        // check below.
        dugme.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Button.Text)) metinler.Add(dugme.Text); };

        Komut("tap İndir");
        Assert.Contains(metinler, m => m.StartsWith("İndiriliyor %"));
        Assert.Contains("[İndirildi ✓]", uygulama.Host.Goster());
        // The success alert is read from the host's printed output.
        Assert.Contains("? Başarılı — Felak sûreyi çevrimdışı dinlemeye hazır.", Cikti());

        // The server no longer has the surah: playing it again takes it from the device.
        foreach (var f in Directory.GetFiles(uygulama.Sunucu.SesKlasoru, "113*.mp3")) File.Delete(f);
        Komut("tap OynatButonu");
        Bekle(s => s.Contains("Felak · "));
        Assert.Equal(OynaticiDurumu.Caliyor, Oynatici.Durum);
    }

    [Fact]
    public void BulkDownload_CountsVerses_PausesAndResumes_AndReportsASurahTheServerLacks()
    {
        // An-Nebe' gets 40 one-frame verses; files already on the device are deleted so all 40
        // must be downloaded.
        SureSesleri(78, Enumerable.Repeat(1, 40).ToArray()); // cüz 30 opens with an-Nebe'; the server lacks the next surah
        foreach (var f in Directory.GetFiles(Kiraat, "078*.mp3")) File.Delete(f);
        uygulama.Host.Git("ses-indir");
        var sayfa = uygulama.Host.GorunenSayfa!;
        Komut("pick KapsamSecici 30");
        var ozet = uygulama.Host.Goster();
        // The summary gives an estimated size and the free space on the device.
        Assert.Matches(@"yaklaşık \d+ MB · cihazda [\d,]+ (MB|GB) boş yer", ozet);
        // n is the verse count of the chosen range, read from the line ending "âyet".
        var n = int.Parse(System.Text.RegularExpressions.Regex.Match(ozet, @"(\d+) âyet\n").Groups[1].Value);

        Komut("toggle WifiAnahtari");
        Assert.Contains("Mobil veride de indirilir", uygulama.Host.Goster());
        // Turning the switch off stores false, replacing the default of true.
        Assert.False(Preferences.Default.Get("ses.indir.yalnizWifi", true));
        // Switched back on, so the download below runs under the Wi-Fi-only rule.
        Komut("toggle WifiAnahtari");
        Assert.Contains("Mobil veride indirme başlamaz.", uygulama.Host.Goster());

        var durum = Ui(() => sayfa.FindByName<Label>("Durum"));
        var duraklat = Ui(() => sayfa.FindByName<Button>("DuraklatButonu"));
        var metinler = new List<string>();
        durum.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Label.Text)) return;
            metinler.Add(durum.Text);
            // Pausing from inside the handler after the first verse; more verses may already be in
            // flight.
            if (durum.Text == $"1 / {n} âyet indirildi") duraklat.SendClicked(); // the user pauses
        };
        Komut("tap İndir");
        Assert.Equal("Duraklatıldı. Kaldığı yerden sürdürebilirsin.", durum.Text);
        var inen = Directory.GetFiles(Kiraat, "078*.mp3").Length;
        // At least one verse is down and at least one is left, however many finished before the
        // pause took hold.
        Assert.InRange(inen, 1, 39);
        // The remaining count is derived from the files already on the device.
        Assert.Contains($"{n - inen} âyet", uygulama.Host.Goster());

        Komut("tap Devam et");
        // Resuming fetches the rest of an-Nebe' and then fails five times on the next surah, which
        // the server lacks.
        Assert.Contains($"{40 - inen} / {n - inen} âyet indirildi · 5 hata", metinler);
        Assert.Equal("Art arda hata: bağlantıyı kontrol edip yeniden dene.", durum.Text);
        // All 40 verses of an-Nebe' are on the device despite the failures.
        Assert.Equal(40, Directory.GetFiles(Kiraat, "078*.mp3").Length);
        // After the failures the button offers to resume again.
        Assert.Contains("[Devam et]", uygulama.Host.Goster());
        Komut("back", yazdir: false);

        // The server no longer has an-Nebe': the downloaded verses play from the device.
        foreach (var f in Directory.GetFiles(uygulama.Sunucu.SesKlasoru, "078*.mp3")) File.Delete(f);
        Ac(78);
        Komut("tap OynatButonu");
        Bekle(s => s.Contains("Nebe · "));
        Assert.Equal(OynaticiDurumu.Caliyor, Oynatici.Durum);
        // Stopped so the player is idle for the tests that follow.
        Ui(Oynatici.Durdur);
    }

    [Fact]
    public void Memorisation_RepeatsARangeWithPauses_HidesTheArabic_AndMarksItMemorised()
    {
        // Six verses of 15 frames, about 0.39 s each.
        SureSesleri(114, [15, 15, 15, 15, 15, 15]);
        Hazirla(114);
        Ac(114);
        Komut("tap Aa");
        Komut("tap Ezber paneli");
        var panel = Ui(() => uygulama.Host.GorunenSayfa!.FindByName<EzberPaneli>("EzberPanel"));
        Komut("type BaslangicGirdisi 2");
        Komut("type BitisGirdisi 3");
        // The range may still be marked memorised from an earlier run; that mark is removed so the
        // button below shows its marking label.
        if (uygulama.Host.Goster().Contains("işareti kaldır")) Komut("tap EzberledimDugmesi");
        while (Ui(() => panel.FindByName<Label>("TekrarEtiketi").Text) is var t && t != "2") Komut(int.Parse(t) > 2 ? "tap −" : "tap +");
        // "Aralık N kez" repeats the whole range: 2, 3, 2, 3 rather than 2, 2, 3, 3.
        Komut("tap Aralık N kez");
        Komut("tap 2 sn");
        // Verse 2's row is "- 2 · [☆] · [▶] · Arabic · …", so the fourth field is its Arabic text.
        var arapca2 = uygulama.Host.Goster().Split('\n').Single(l => l.StartsWith("- 2 · ")).Split(" · ")[3];
        Komut("toggle GizleAnahtari");
        Assert.DoesNotContain(arapca2, uygulama.Host.Goster());

        var adimlar = new List<(string metin, TimeSpan an)>();
        var ilerleme = Ui(() => panel.FindByName<Label>("Ilerleme"));
        var saat = Stopwatch.StartNew();
        // Empty texts, such as the label cleared at the end, are skipped; each step keeps its time
        // for the pause check.
        ilerleme.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Label.Text) && ilerleme.Text.Length > 0) adimlar.Add((ilerleme.Text, saat.Elapsed)); };
        Komut("tap Başlat");
        Assert.Contains("[Durdur ■]", uygulama.Host.Goster());
        Bekle(s => s.Contains("[Başlat ▶]"), 20);
        Assert.Equal(new[] { "2. âyet · 1/2", "3. âyet · 1/2", "2. âyet · 2/2", "3. âyet · 2/2" }, adimlar.Select(a => a.metin));
        // The 2 s pause chosen above must separate verse 2's step from verse 3's.
        Assert.True(adimlar[1].an - adimlar[0].an >= TimeSpan.FromSeconds(2), "the pause between verses");
        Assert.Contains(arapca2, uygulama.Host.Goster()); // the Arabic comes back when it ends

        Komut("tap Başlat");
        // Stopping at once clears both the memorisation run and the player.
        Komut("tap Durdur ■");
        Assert.False(Oynatici.EzberEtkin);
        Assert.False(Oynatici.Etkin);

        Komut("tap Seçili aralığı ezberledim");
        Assert.Contains("✓ Bu sûrede ezberlenen âyetler: 2–3", uygulama.Host.Goster());
        uygulama.Host.Git("kuran-takip");
        // The tracking page counts 2 of Nâs's 6 verses as memorised.
        Assert.Matches(@"- 114 · Nâs · .*ezber 2/6 âyet", uygulama.Host.Goster());
        Komut("back", yazdir: false);
    }

    // ── helpers ──

    /// <summary>Verse files of a surah in the server's folder: each verse so many 417-byte frames.</summary>
    void SureSesleri(int sure, int[] kareler)
    {
        // Names are surah and verse, three digits each: surah 103's second verse is 103002.mp3.
        for (var i = 0; i < kareler.Length; i++)
        {
            // Only each frame's four header bytes are set; the rest stays zero.
            var bayt = new byte[kareler[i] * KareBayti];
            for (var k = 0; k < bayt.Length; k += KareBayti) { bayt[k] = 0xFF; bayt[k + 1] = 0xFB; bayt[k + 2] = 0x90; bayt[k + 3] = 0x64; }
            File.WriteAllBytes(Path.Combine(uygulama.Sunucu.SesKlasoru, $"{sure:000}{i + 1:000}.mp3"), bayt);
        }
    }

    /// <summary>No player running, and nothing of these surahs on the device yet.</summary>
    void Hazirla(params int[] sureler)
    {
        // The player is stopped before the surah's files are removed.
        Ui(Oynatici.Durdur);
        foreach (var s in sureler)
            foreach (var f in Directory.Exists(Kiraat) ? Directory.GetFiles(Kiraat, $"{s:000}*", SearchOption.AllDirectories) : [])
                File.Delete(f);
    }

    void Ac(int sure)
    {
        // Opens the surah at its first verse through the reader's query route.
        uygulama.Host.Git($"kuran?sure={sure}&ayet=1");
        // The header starts with the surah number followed by ". ", confirming the page opened.
        Assert.Contains($"{sure}. ", uygulama.Host.Goster());
    }

    void Komut(string satir, bool yazdir = false) => uygulama.Host.Komut(satir, yazdir);

    string Bekle(Func<string, bool> kosul, double saniye = 10)
    {
        // Deadline in UTC; the page is read again every 50 ms until it passes.
        var son = DateTime.UtcNow.AddSeconds(saniye);
        while (true)
        {
            var s = uygulama.Host.Goster();
            if (kosul(s)) return s;
            // On timeout the last page text goes into the failure message.
            if (DateTime.UtcNow > son) Assert.Fail("still waiting; the page shows:\n" + s);
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Cikti is filled from another thread, so it is read under the same lock.
    /// </summary>
    string Cikti() { lock (uygulama.Cikti) return string.Join("\n", uygulama.Cikti); }

    /// <summary>
    /// Blocks the test thread until the function has run on the main thread, and returns its
    /// result.
    /// </summary>
    static T Ui<T>(Func<T> f) => MainThread.InvokeOnMainThreadAsync(f).GetAwaiter().GetResult();
    static void Ui(Action a) => MainThread.InvokeOnMainThreadAsync(a).GetAwaiter().GetResult();

    sealed class Saat : IClock
    {
        /// <summary>
        /// Settable, so a test can move the time forward; local time equals UTC here.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
        public TimeZoneInfo TimeZone => TimeZoneInfo.Utc;
        public DateTimeOffset LocalNow => UtcNow;
    }

    sealed class Yakin : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        /// <summary>
        /// A constant hash keeps nearly equal values, which Equals treats as equal, in the same
        /// hash bucket.
        /// </summary>
        public int GetHashCode(double d) => 0;
    }
}
