/*
 * Decides whether today's religious-holiday greeting should be shown. It uses the saved location's
 * time zone, the holiday list from DiniGunKaynagi and a date stamp in Preferences that records the
 * last day a greeting was shown. The on/off switch is also kept in Preferences and defaults to on.
 */
using System.Globalization;
using HusuVakti.App.Models;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.DiniGunler;
using HusuVakti.Core.Hatirlama;

namespace HusuVakti.App.Services;

/// <summary>Dini gün tebriklerinin (Ramazan Bayramı/Kurban Bayramı) uygulama içi zamanlayıcısı.</summary>
public sealed class TebrikServisi
{
    public const string KanalId = "tebrik";

    public const int UfukGun = 8;

    private DiniGunKaynagi _kaynak;
    private KonumDeposu _konumlar;
    private IClock _clock;

    private readonly SemaphoreSlim _kilit = new(1, 1);

    public TebrikServisi(DiniGunKaynagi kaynak, KonumDeposu konumlar, IClock clock)
    {
        _kaynak = kaynak;
        _konumlar = konumlar;
        _clock = clock;
    }

    public bool Acik => Preferences.Default.Get("tebrik.acik", true);

    /// <summary>
    /// Tarih and Coz share the invariant yyyy-MM-dd format, so a stamp written by DamgaVur reads
    /// back as the same day; a missing or malformed stored value gives null.
    /// </summary>
    private static string Tarih(DateOnly gun) => gun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly? Coz(string metin)
        => DateOnly.TryParseExact(metin, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private DateOnly? Damga => Coz(Preferences.Default.Get("tebrik.damga", ""));

    /// <summary>Tebriğin gösterildiği günü kaydeder.</summary>
    public void DamgaVur(DateOnly gun) => Preferences.Default.Set("tebrik.damga", Tarih(gun));

    private (DateOnly Bugun, TimeOnly Simdi, TimeOnly Plan, TimeZoneInfo Dilim, int KacGun) ZamaniGetir()
    {
        var konum = _konumlar.Getir();
        // Falls back to the device time zone when no location is saved, so "today" is the date at
        // the saved location rather than on the device.
        var dilim = konum is null ? TimeZoneInfo.Local : KonumDeposu.DilimCoz(konum);
        var zaman = new DilimliSaat(_clock, dilim).LocalNow.DateTime;
        var bugun = DateOnly.FromDateTime(zaman);
        return (bugun, TimeOnly.FromDateTime(zaman), TebrikPlani.Saat, dilim, 0);
    }

    /// <summary>Ayarlardaki açık/kapalı değişimini kaydeder ve durumu günceller.</summary>
    public async Task AcikKaydetAsync(bool acik)
    {
        Preferences.Default.Set("tebrik.acik", acik);
        // The new setting is stored before the forced update runs, so GuncelleAsync already sees
        // it through Acik.
        await GuncelleAsync(zorla: true);
    }

    /// <summary>Açılışta çağrılır; parametreler alınır ama kullanılmaz.</summary>
    public void Baslat(Shell kabuk, Window pencere)
    {
    }

    /// <summary>Bugün gösterilmesi gereken dini gün tebriği. `null` = gösterilecek bir şey yok
    /// (hatırlatıcı kapalı ya da bugün için zaten gösterildi).</summary>
    public async Task<Tebrik?> SimdiGosterilecekAsync()
    {
        if (!Acik)
            return null;

        var (bugun, simdi, plan, dilim, kacGun) = ZamaniGetir();
        // Returns early when today is already stamped, before the holiday list is fetched.
        if (Damga is { } damga && damga == bugun)
            return null;
        var liste = await _kaynak.GetirAsync();
        var bayram = TebrikPlani.GununTebrigi(bugun, liste);
        // Only a SimdiGoster decision returns the greeting, and any other action yields null; showing
        // is not stamped here, so DamgaVur has to be called separately.
        return TebrikKarari.Karar(bayram, bugun, simdi, Damga, false, null, plan) == TebrikEylemi.SimdiGoster
            ? bayram
            : null;
    }

    /// <summary>Durumu yeniler; şu an yapacak bir şeyi yoktur.</summary>
    public async Task GuncelleAsync(bool zorla = false)
    {
        await Task.CompletedTask;
    }
}
