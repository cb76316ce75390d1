/*
 * Keeps the app running in the notification area. It builds a tray icon with a right-click menu,
 * turns the window's close into a hide, and polls every 30 seconds from the window's dispatcher
 * queue. Baslat wires everything once and in order: it caches services, builds the menu, hooks the
 * recitation player's events so the player rows follow its state, then starts the timer. Each tick
 * refreshes the prayer status text, which appears both in the tooltip and in the menu's top row.
 * Each tick also scans time-based sources for balloons that fell due since the previous successful
 * scan. All state lives in static fields shared by these steps, and only the Exit item really ends
 * the process.
 */
using System.IO;
using System.Runtime.InteropServices;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using HusuVakti.App.Models;
using HusuVakti.App.Services;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Ui;
using HusuVakti.Core.Vakitler;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using System.Windows.Input; // ICommand
// MAUI's global usings also name these types; the tray means the WinUI ones.
using Window = Microsoft.UI.Xaml.Window;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace HusuVakti.App.WinUI;

/// <summary>
/// Sistem tepsisi (tray) yöneticisi — tepsi ikonu, tooltip'te vakit bilgisi, sağ tık menüsü,
/// kıraat oynatıcısı kontrolleri ve zamanlı bildirim balonları.
///
/// Kapanış davranışı: Pencere Closing'i iptal edilip pencere gizlenir — process hayatta kalır.
/// Gerçek çıkış tepsi menüsündeki "Çıkış" ile Environment.Exit üzerinden yapılır.
/// </summary>
public static class TrayYonetici
{
    /// <summary>
    /// Loaded from a TrayIkonlari folder under the app's base directory when the tray icon is built
    /// in TrayIkonunuKur.
    /// </summary>
    private const string IkonDosyaAdi = "tray_hilal.ico";
    private const string VarsayilanTooltip = "Huşû Vakti - Mihrab";
    /// <summary>
    /// Non-null once TrayIkonunuKur has run. Baslat uses it as its already-started marker, and
    /// GercekCikisYap sets it back to null after disposing it.
    /// </summary>
    private static TaskbarIcon? _ikon;
    private static Window? _pencere;
    /// <summary>
    /// Created on the window's dispatcher queue, so its ticks fire there. It is stopped only by
    /// GercekCikisYap.
    /// </summary>
    private static DispatcherQueueTimer? _zamanlayici;
    private static MenuFlyoutItem? _durumSatiri;
    private static KonumDeposu? _konumDeposu;
    private static ApiVakitSaglayici? _vakitSaglayici;
    private static IClock? _clock;
    private static IServiceProvider? _servisler;
    /// <summary>
    /// Set only by GercekCikisYap, so the Closing handler stops cancelling and the window may
    /// really close.
    /// </summary>
    private static bool _gercekCikis;
    /// <summary>
    /// Guards against overlapping tooltip updates when one provider fetch outlasts the 30-second
    /// tick.
    /// </summary>
    private static bool _guncellemeSurada;
    /// <summary>Bildirimlerin en son başarıyla tarandığı an.</summary>
    private static DateTimeOffset? _sonBildirimKontrol;
    /// <summary>
    /// Keys of balloons already shown. They are handed to VadesiGelenler.Bul together with the scan
    /// window, and the whole set is cleared once it passes 200 entries.
    /// </summary>
    private static readonly HashSet<string> _gosterilenBildirimler = new();
    /// <summary>
    /// Same guard as _guncellemeSurada, but for the notification scan, which awaits several
    /// sources.
    /// </summary>
    private static bool _bildirimSurada;

    // ---- Kıraat oynatıcısı tepsi menüsü ----
    /// <summary>Tepsiden oynatma/duraklatma için kıraat oynatıcısı.</summary>
    private static KiraatOynatici? _oynatici;
    /// <summary>Çalan sure adı + ayet numarası satırı.</summary>
    private static MenuFlyoutItem? _calanSatiri;
    /// <summary>Duraklat/devam et düğmesi.</summary>
    private static MenuFlyoutItem? _oynatDuraklat;
    /// <summary>Sonraki âyete geçiş düğmesi.</summary>
    private static MenuFlyoutItem? _sonrakiAyet;
    /// <summary>Oynatıcı öğelerini ayıran çizgi.</summary>
    private static MenuFlyoutSeparator? _oynaticiAyirac;

    /// <summary>
    /// Used to bring the restored window to the front after Show and Activate.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Simgeyi ve olay zamanlayıcısını başlatır.
    /// </summary>
    public static void Baslat(Window pencere, IServiceProvider servisler)
    {
        // The icon field doubles as the started flag, so a second call returns before hooking
        // Closing again or creating a second timer.
        if (_ikon is not null)
        {
            return; // İdempotent — zaten çalışıyor
        }

        _pencere = pencere;
        _servisler = servisler;
        // GetRequiredService throws if one of these is not registered. The tooltip and
        // notification passes read these fields and return early while they are null.
        _konumDeposu = servisler.GetRequiredService<KonumDeposu>();
        _vakitSaglayici = servisler.GetRequiredService<ApiVakitSaglayici>();
        _clock = servisler.GetRequiredService<IClock>();

        // Kapanış davranışı: Pencere kapatılınca process hayatta kalsın, tepsiye küçülsün
        var pencereKimligi = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(pencere));
        var appWindow = AppWindow.GetFromWindowId(pencereKimligi);
        // Cancelling here keeps the process and its tray icon alive. Once _gercekCikis is set, the
        // close goes through normally.
        appWindow.Closing += (_, kapamaArgs) =>
        {
            if (!_gercekCikis)
            {
                kapamaArgs.Cancel = true;   // Process'i öldürme — gizle
                pencere.Hide(false);
            }
        };

        // Order matters: the menu items must exist before OynaticiyaBaglan refreshes them, or its
        // first refresh returns without doing anything. The timer comes last, so its first tooltip
        // update finds the icon already built.
        TrayIkonunuKur();
        OynaticiyaBaglan(pencere.DispatcherQueue);
        ZamanlayiciyiKur(pencere.DispatcherQueue);

        // Başlangıçta mini görünüm seçiliyse: mini pencereyi aç ve ana pencereyi gizle.
        if (MiniPencereYonetici.BaslangictaMiniMi())
        {
            // Queued on the window's dispatcher, so opening the mini window and hiding the main
            // one run on a later turn of the UI queue, not inside Baslat.
            pencere.DispatcherQueue.TryEnqueue(() =>
            {
                MiniPencereYonetici.AcVeyaOneGetir();
                PencereyiGizle();
            });
        }
        else if (Program.TepsideBasla)   // --tepsi: ana pencere gözükmesin (mini de yok)
        {
            PencereyiGizle();
        }
    }

    /// <summary>
    /// Pencereyi tepsiye gizler.
    /// </summary>
    public static void PencereyiGizle()
    {
        // Queued on the window's dispatcher so callers on any thread can hide it. It does nothing
        // before Baslat has stored a window.
        _pencere?.DispatcherQueue.TryEnqueue(() => _pencere.Hide(false));
    }

    /// <summary>
    /// Pencereyi gösterir ve öne getirir.
    /// </summary>
    public static void PencereyiGoster()
    {
        if (_pencere is null)
        {
            return;
        }
        _pencere.DispatcherQueue.TryEnqueue(() =>
        {
            _pencere.Show();
            _pencere.Activate();
            // SetForegroundWindow is called after Show and Activate, so the restored window is
            // brought to the front.
            SetForegroundWindow(WindowNative.GetWindowHandle(_pencere));
        });
    }

    /// <summary>Tepsi menüsünden bir kısayol seçildiğinde çağrılır — ana pencere öne gelir,
    /// mini pencere gizlenir ve ilgili sayfaya <see cref="KisayolYonlendirici"/> ile gidilir.</summary>
    private static void KisayolaGit(KisayolTuru tur)
    {
        // Without a registered router nothing happens at all; the window is not shown either.
        var yonlendirici = _servisler?.GetService<KisayolYonlendirici>();
        if (yonlendirici is null)
        {
            return;
        }
        PencereyiGoster();
        MiniPencereYonetici.Gizle();
        MiniPencereYonetici.GorunumuAnaKaydet();
        // Navigation runs fire-and-forget. The faulted-only continuation observes a failure, so it
        // is dropped instead of staying as an unobserved task exception.
        _ = yonlendirici.GitAsync(new KisayolHedefi(tur, null)).ContinueWith(
            static _ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    // ---------------- Kurulum ----------------

    private static void TrayIkonunuKur()
    {
        var ikonYolu = Path.Combine(AppContext.BaseDirectory, "TrayIkonlari", IkonDosyaAdi);

        // Menü öğeleri
        var durumSatiri = new MenuFlyoutItem { Text = VarsayilanTooltip };
        // Disabled so it reads as a status line. Its text is replaced by MetinleriUygula on every
        // successful tooltip update.
        durumSatiri.IsEnabled = false; // Sadece bilgi, tıklanamaz
        durumSatiri.MinWidth = 240;
        _durumSatiri = durumSatiri;

        var gosterOgesi = new MenuFlyoutItem { Text = "Göster" };
        gosterOgesi.Click += (_, _) => PencereyiGoster();

        var miniOgesi = new MenuFlyoutItem { Text = "Mini görünüm" };
        miniOgesi.Click += (_, _) => MiniPencereYonetici.AcVeyaOneGetir();

        var kiraatOgesi = new MenuFlyoutItem { Text = "Kur'an'a devam" };
        kiraatOgesi.Click += (_, _) => KisayolaGit(KisayolTuru.Kuran);

        var gununAyetiOgesi = new MenuFlyoutItem { Text = "Günün âyeti" };
        gununAyetiOgesi.Click += (_, _) => KisayolaGit(KisayolTuru.GununAyeti);

        var zikirmatikOgesi = new MenuFlyoutItem { Text = "Zikirmatik" };
        zikirmatikOgesi.Click += (_, _) => KisayolaGit(KisayolTuru.Zikirmatik);

        // The player rows start collapsed and empty. OynaticiMenusunuTazele shows and fills them
        // only while the player is active.
        var calanSatiri = new MenuFlyoutItem { Text = "" };
        calanSatiri.IsEnabled = false;
        calanSatiri.MinWidth = 240;
        calanSatiri.Visibility = Visibility.Collapsed;
        _calanSatiri = calanSatiri;

        _oynatDuraklat = new MenuFlyoutItem { Text = "Duraklat", Visibility = Visibility.Collapsed };
        _oynatDuraklat.Click += (_, _) => OynatDuraklatTikla();

        _sonrakiAyet = new MenuFlyoutItem { Text = "Sonraki âyet", Visibility = Visibility.Collapsed };
        _sonrakiAyet.Click += (_, _) => SonrakiAyetTikla();

        _oynaticiAyirac = new MenuFlyoutSeparator { Visibility = Visibility.Collapsed };

        var cikisOgesi = new MenuFlyoutItem { Text = "Çıkış" };
        cikisOgesi.Click += (_, _) => GercekCikisYap();

        // H.NotifyIcon'da tooltip (ToolTipText) ve sağ tık menüsü (ContextFlyout) ayrı property'lerdir.
        var sagTikMenu = new MenuFlyout();
        // Item order fixes the menu layout: status row, the four player items, a fixed separator,
        // then the window and shortcut items, with Exit last.
        sagTikMenu.Items.Add(durumSatiri);     // Vakit bilgisi en üstte
        sagTikMenu.Items.Add(calanSatiri);     // Oynatıcı satırı
        sagTikMenu.Items.Add(_oynatDuraklat);
        sagTikMenu.Items.Add(_sonrakiAyet);
        sagTikMenu.Items.Add(_oynaticiAyirac);
        sagTikMenu.Items.Add(new MenuFlyoutSeparator());
        sagTikMenu.Items.Add(gosterOgesi);
        sagTikMenu.Items.Add(miniOgesi);
        sagTikMenu.Items.Add(kiraatOgesi);
        sagTikMenu.Items.Add(gununAyetiOgesi);
        sagTikMenu.Items.Add(zikirmatikOgesi);
        sagTikMenu.Items.Add(cikisOgesi);

        _ikon = new TaskbarIcon
        {
            ToolTipText = VarsayilanTooltip,
            Icon = new System.Drawing.Icon(ikonYolu), // .ico dosyası uygulama klasöründen yüklenir
            ContextFlyout = sagTikMenu,               // Sağ tık → vakit + menü
            ContextMenuMode = ContextMenuMode.ActiveWindow,
            NoLeftClickDelay = true,                   // Sol tıkta çift tık beklemesi olmasın
            DoubleClickCommand = new BasitKomut(PencereyiGoster) // Çift tık → ana pencere
        };
        // Creates the tray icon right away, without waiting for it to be placed in a visual tree.
        _ikon.ForceCreate(enablesEfficiencyMode: true);
    }

    private static void ZamanlayiciyiKur(DispatcherQueue kuyruk)
    {
        _zamanlayici = kuyruk.CreateTimer();
        // The same tick drives both the tooltip and the notification scan, so balloons can be up
        // to 30 seconds late.
        _zamanlayici.Interval = TimeSpan.FromSeconds(30); // 30 saniyede bir
        _zamanlayici.Tick += (_, _) =>
        {
            _ = TooltipGuncelleAsync();
            _ = BildirimleriKontrolEtAsync();
        };
        // The first scan window starts at timer setup, so only notifications falling due after
        // startup are considered.
        _sonBildirimKontrol = _clock?.UtcNow;
        _zamanlayici.Start();

        // İlk güncellemeyi hemen yap — zamanlayıcı 30s bekler
        _ = TooltipGuncelleAsync();
    }

    // ---------------- Tooltip güncelleme ----------------

    private static async Task TooltipGuncelleAsync()
    {
        // Returns at once while a previous update is still awaiting the provider, or before Baslat
        // has cached its services.
        if (_guncellemeSurada || _ikon is null || _konumDeposu is null || _vakitSaglayici is null || _clock is null)
        {
            return;
        }

        _guncellemeSurada = true;
        try
        {
            // With no saved location, the default title is shown in both the tooltip and the
            // status row.
            var konum = _konumDeposu.Getir();
            if (konum is null)
            {
                MetinleriUygula(VarsayilanTooltip);
                return;
            }

            // The day is chosen in the location's own time zone, not the machine's. For example,
            // 23:30 UTC in a zone at UTC+3 gives 02:30 on the next local date, and that date's
            // times are fetched.
            var dilim = KonumDeposu.DilimCoz(konum);
            var utcAn = _clock.UtcNow;
            var yerelAn = TimeZoneInfo.ConvertTime(utcAn, dilim);
            var bugun = DateOnly.FromDateTime(yerelAn.DateTime);

            // The next day's imsak is fetched together with today's times and passed to the status
            // calculation alongside them.
            var (dto, ertesiImsak, _) = await _vakitSaglayici
                .GetBugunVeErtesiImsakAsync(konum, bugun, CancellationToken.None);

            var gunlukVakitler = ApiVakitSaglayici.DtoToGunlukVakitler(dto, bugun);
            var ertesiImsakSaati = ApiVakitSaglayici.SaatCoz(ertesiImsak);
            var durum = VakitDurumHesaplayici.Hesapla(gunlukVakitler, ertesiImsakSaati, dilim, utcAn);

            var metin = VakitMetinleri.TrayTooltip(durum);
            MetinleriUygula(metin);
        }
        catch
        {
            // Tooltip güncellenemezse sessizce geçilir; bir sonraki turda yeniden denenir.
        }
        finally
        {
            // Cleared in finally, so a failed or early-returning update never blocks later ticks.
            _guncellemeSurada = false;
        }
    }

    // ---------------- Zamanlı bildirimler ----------------

    /// <summary>
    /// Zamanı gelmiş vakit/vird/hatırlatıcı bildirimlerini tepsi balonu olarak gösterir;
    /// pencere kapalıyken de çalışır.
    ///
    /// <see cref="ZamanlayiciyiKur"/> bu metodu her 30sn çağırır. Aynı bildirim iki kez
    /// gösterilmesin diye <see cref="_gosterilenBildirimler"/> + son kontrol zamanı takip edilir.
    /// </summary>
    private static async Task BildirimleriKontrolEtAsync()
    {
        // Skips the tick while a previous scan is still awaiting a source, or before Baslat has
        // run.
        if (_bildirimSurada || _ikon is null || _clock is null || _servisler is null)
        {
            return;
        }

        _bildirimSurada = true;
        try
        {
            var simdi = _clock.UtcNow;
            // If no time was stored, son equals simdi and the check below returns, leaving nothing
            // to scan this pass.
            var son = _sonBildirimKontrol ?? simdi;
            // Saat ilerlemediyse (veya geri alındıysa) bu turda yapılacak bir şey yok.
            if (simdi <= son)
            {
                return;
            }

            var tetikler = new List<PlanliBildirim>();
            var kaynakDustu = false;

            // 1) Vakit balonları: kontrol aralığının kapsadığı her yerel gün için tetikleri topla.
            try
            {
                var vakitServisi = _servisler.GetService<VakitBildirimServisi>();
                if (vakitServisi is not null && vakitServisi.Acik)
                {
                    var konum = _konumDeposu?.Getir();
                    if (konum is not null && _vakitSaglayici is not null)
                    {
                        var dilim = KonumDeposu.DilimCoz(konum);
                        // A window can span midnight. With son at 23:59:50 and simdi at 00:00:20
                        // local time, both dates are fetched; within a single day, Distinct leaves
                        // one date.
                        var gunler = new[] { son, simdi }
                            .Select(a => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(a, dilim).DateTime))
                            .Distinct();
                        foreach (var gun in gunler)
                        {
                            var (dto, _, _) = await _vakitSaglayici
                                .GetBugunVeErtesiImsakAsync(konum, gun, CancellationToken.None);
                            var vakitler = ApiVakitSaglayici.DtoToGunlukVakitler(dto, gun);
                            tetikler.AddRange(vakitServisi.TetikleriHesapla(vakitler, dilim));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown past both the per-source handlers and the outer filter,
                // so it ends the whole pass instead of being logged.
                throw;
            }
            catch (Exception hata)
            {
                // Marks the pass incomplete so the window is kept for the next tick. The other
                // sources still run.
                kaynakDustu = true;
                Gunluk.Hata("tepsi-bildirim-vakit", hata, "vakit tetikleri alınamadı — bu tur atlandı");
            }

            // 2) Vird bitti balonu.
            try
            {
                var virdServisi = _servisler.GetService<VirdHatirlatmaServisi>();
                if (virdServisi is not null)
                {
                    // Like the reminder source, it receives only the window start. The vird source
                    // is synchronous, unlike the other two.
                    tetikler.AddRange(virdServisi.TetikleriHesapla(son));
                }
            }
            catch (Exception hata)
            {
                kaynakDustu = true;
                Gunluk.Hata("tepsi-bildirim-vird", hata, "vird tetikleri alınamadı — bu tur atlandı");
            }

            // 3) Hatırlatıcı balonları.
            try
            {
                var hatirlaticiServisi = _servisler.GetService<HatirlaticiServisi>();
                if (hatirlaticiServisi is not null)
                {
                    tetikler.AddRange(await hatirlaticiServisi.TetikleriHesaplaAsync(son));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception hata)
            {
                kaynakDustu = true;
                Gunluk.Hata("tepsi-bildirim-hatirlatici", hata, "hatırlatıcı tetikleri alınamadı — bu tur atlandı");
            }

            // Bir kaynak düştüyse son kontrol anı ilerletilmez — sonraki tur aynı aralığı yeniden tarar.
            if (!kaynakDustu)
            {
                // Example: ticks at 10:00:00 and 10:00:30, with a source failing at 10:00:30, keep
                // son at 10:00:00. The 10:01:00 pass then rescans from 10:00:00, with the
                // shown-key set passed along for entries already displayed.
                _sonBildirimKontrol = simdi;
            }

            // 4) Vadesi gelen ve henüz gösterilmemiş bildirimleri balon olarak göster.
            var vadesiGelenler = VadesiGelenler.Bul(tetikler, son, simdi, _gosterilenBildirimler);
            foreach (var t in vadesiGelenler)
            {
                // Recording the key lets later passes over an overlapping window recognise this
                // trigger.
                _gosterilenBildirimler.Add(t.Anahtar);
                _ikon.ShowNotification(t.Baslik, t.Metin, NotificationIcon.None, null, false, false, true, false, null);
            }

            // 5) Gösterilecek bir tebrik varsa balon olarak göster.
            try
            {
                // Greetings do not use the window or the key set. DamgaVur is called with the
                // greeting's day after the balloon is shown, and a failure here does not change
                // _sonBildirimKontrol, which was already decided above.
                var tebrikServisi = _servisler.GetService<TebrikServisi>();
                if (tebrikServisi is not null)
                {
                    var tebrik = await tebrikServisi.SimdiGosterilecekAsync();
                    if (tebrik is not null)
                    {
                        _ikon.ShowNotification(tebrik.Baslik, tebrik.Metin, NotificationIcon.None, null, false, false, true, false, null);
                        tebrikServisi.DamgaVur(tebrik.Gun);
                        Gunluk.Bilgi("tebrik", $"tepsi balonu gösterildi: {tebrik.Gun:yyyy-MM-dd} {tebrik.Baslik}");
                    }
                }
            }
            catch (Exception hata)
            {
                Gunluk.Hata("tepsi-bildirim-tebrik", hata, "tebrik gösterilemedi — bu tur atlandı");
            }

            // Küme sınırsız büyümesin diye belli bir boyutu aşınca temizlenir.
            if (_gosterilenBildirimler.Count > 200)
            {
                // Checked after showing, so the set may briefly hold more than 200 keys before it
                // is emptied.
                _gosterilenBildirimler.Clear();
            }
        }
        catch (Exception hata) when (hata is not OperationCanceledException)
        {
            // Anything that escapes the inner handlers is logged here. The timer starts this
            // method fire-and-forget, so nothing else would see the error.
            Gunluk.Hata("tepsi-bildirim", hata, "bildirim kontrolü hatası (tepsi çalışmaya devam eder)");
        }
        finally
        {
            // Cleared in finally, so an exception or early return never blocks later scans.
            _bildirimSurada = false;
        }
    }

    // ---------------- Tepsi oynatıcı menüsü ----------------

    /// <summary>
    /// <see cref="KiraatOynatici"/> değişimlerini tepsi menüsüne yansıtır; olaylar UI
    /// kuyruğuna aktarılarak menü öğeleri tazelenir.
    /// </summary>
    private static void OynaticiyaBaglan(DispatcherQueue kuyruk)
    {
        // Optional service: without a player, the player rows simply stay collapsed.
        _oynatici = _servisler?.GetService<KiraatOynatici>();
        if (_oynatici is null)
        {
            return;
        }
        // Player events are not handled directly. Each one queues a refresh on the window's
        // dispatcher, and only that refresh touches the menu items.
        _oynatici.DurumDegisti += () => kuyruk.TryEnqueue(OynaticiMenusunuTazele);
        _oynatici.CalanAyetDegisti += (_, _) => kuyruk.TryEnqueue(OynaticiMenusunuTazele);
        // Refreshes immediately so the menu matches a player that was already active before the
        // tray started.
        OynaticiMenusunuTazele();
    }

    /// <summary>Oynatıcı durumu ile tepsi menü öğeleri tutarlı kalır.</summary>
    private static void OynaticiMenusunuTazele()
    {
        if (_oynatici is null || _calanSatiri is null || _oynatDuraklat is null
            || _sonrakiAyet is null || _oynaticiAyirac is null)
        {
            return;
        }
        // All four player items share one visibility, so they appear and disappear together.
        var etkin = _oynatici.Etkin;
        var gorunurluk = etkin ? Visibility.Visible : Visibility.Collapsed;
        _calanSatiri.Visibility = gorunurluk;
        _oynatDuraklat.Visibility = gorunurluk;
        _sonrakiAyet.Visibility = gorunurluk;
        _oynaticiAyirac.Visibility = gorunurluk;

        if (!etkin)
        {
            return;
        }

        var sureAdi = _oynatici.SureAdi;
        // For example, CalanAyet 7 gives the surah name followed by 7; at 0 or below, only the
        // name is shown.
        _calanSatiri.Text = _oynatici.CalanAyet > 0 ? $"{sureAdi} {_oynatici.CalanAyet}" : sureAdi;

        var yukleniyor = _oynatici.Durum == OynaticiDurumu.Yukleniyor;
        // Only the paused state offers Oynat; every other active state, loading included, shows
        // Duraklat. Both buttons are disabled while loading.
        _oynatDuraklat.Text = _oynatici.Durum == OynaticiDurumu.Duraklatildi ? "Oynat" : "Duraklat";
        _oynatDuraklat.IsEnabled = !yukleniyor;
        _sonrakiAyet.IsEnabled = !yukleniyor;
    }

    /// <summary>Tepsideki "Duraklat"/"Oynat" düğmesi: duraklatılmışsa devam eder, çalıyorsa duraklatır.</summary>
    private static void OynatDuraklatTikla()
    {
        if (_oynatici is null)
        {
            return;
        }
        // States other than paused or playing, such as loading, leave the click without effect.
        if (_oynatici.Durum == OynaticiDurumu.Duraklatildi)
        {
            _oynatici.Devam();
        }
        else if (_oynatici.Durum == OynaticiDurumu.Caliyor)
        {
            _oynatici.Duraklat();
        }
    }

    /// <summary>Tepsideki "Sonraki âyet" düğmesi: oynatıcıyı sonraki âyete geçirir.</summary>
    private static void SonrakiAyetTikla()
    {
        if (_oynatici is null)
        {
            return;
        }
        // Fire-and-forget. The faulted-only continuation observes a failed skip so it is dropped
        // quietly.
        _ = _oynatici.SonrakiAyetAsync().ContinueWith(
            static _ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    // ---------------- Tepsi metinleri (tooltip + sağ tık menüsünün ilk satırı) ----------------

    private static void MetinleriUygula(string metin)
    {
        // Tooltip metni
        if (_ikon is not null)
        {
            // Each target is null-checked, so this can run before the icon or menu exists.
            _ikon.ToolTipText = metin;
        }
        // Sağ tık menüsünün ilk satırı da aynı vakit metnini gösterir.
        if (_durumSatiri is not null)
        {
            _durumSatiri.Text = metin;
        }
    }

    // ---------------- Gerçek çıkış ----------------

    private static void GercekCikisYap()
    {
        // Order matters: the flag comes first so the Closing handler lets a close through. Then
        // the timer stops so no tick touches the icon, and the icon is disposed before
        // Environment.Exit ends the process with code 0.
        _gercekCikis = true;       // Closing'in Cancel'ı durdurmasına izin ver
        _zamanlayici?.Stop();
        _ikon?.Dispose();          // Tepsi ikonu temizlensin
        _ikon = null;
        Environment.Exit(0);       // Process'i tamamen sonlandır
    }

    /// <summary>Tepsi ikonu komutları için basit ICommand implementasyonu —
    /// komut sadece verilen delegeyi çağırır.</summary>
    private sealed class BasitKomut(Action eylem) : ICommand
    {
        // Komut her zaman çalıştırılabilir; değişim olayı gerekmez.
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }
        public bool CanExecute(object? parameter) => true;
        /// <summary>
        /// Runs the stored action on the tray icon's double-click; the command parameter is
        /// ignored.
        /// </summary>
        public void Execute(object? parameter) => eylem();
    }
}
