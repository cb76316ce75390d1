/*
 * Tracks the daily reading goal, the day's progress, the reminder setting and progress through the
 * whole Quran, each stored as JSON in Preferences. Reports of read verses and pages are recorded
 * through VirdHesabi into one shared daily state. A verse report may also mark a part as completed
 * in KuranIlerlemeDeposu, using per-surah verse counts loaded once from the Quran provider. Each
 * change raises Degisti, and the verse or page events carry the item that was read.
 */
using System.Text.Json;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

/// <summary>
/// Günlük okuma hedefini, günlük ilerlemeyi, hatırlatma ayarını ve hatim ilerlemesini cihaz içinde
/// Preferences'ta saklar.
/// </summary>
public sealed class KuranIlerlemeServisi
{
    private const string DurumKey = "kuran.vird.durum";
    private const string HedefKey = "kuran.vird.hedef";
    private const string HatirlatmaKey = "kuran.vird.hatirlatma";

    private readonly IClock _clock;
    private readonly KuranIlerlemeDeposu _depo;
    private readonly KuranSaglayiciFabrikasi _kuran;
    /// <summary>
    /// Verse counts indexed by surah number 1..114; index 0 is unused and stays 0.
    /// </summary>
    private int[]? _ayetSayilari;
    /// <summary>
    /// Serialises the read-modify-write of the daily state so that concurrent reports do not
    /// overwrite each other.
    /// </summary>
    private readonly object _kilit = new();
    /// <summary>
    /// Guards the one-time, asynchronous build of the verse-count cache.
    /// </summary>
    private readonly SemaphoreSlim _onbellekKilit = new(1, 1);

    public KuranIlerlemeServisi(IClock clock, KuranIlerlemeDeposu depo, KuranSaglayiciFabrikasi kuran)
    {
        _clock = clock;
        _depo = depo;
        _kuran = kuran;
    }

    /// <summary>
    /// Hedef, hatırlatma, günlük ilerleme ya da hatim değiştiğinde tetiklenir.
    /// </summary>
    public event Action? Degisti;

    /// <summary>
    /// Bir ayet okundu olarak kaydedildiğinde sure ve ayet numarasıyla tetiklenir.
    /// </summary>
    public event Action<int, int>? AyetBildirildi;

    public event Action<int>? SayfaBildirildi;

    private DateOnly Bugun => DateOnly.FromDateTime(_clock.LocalNow.DateTime);

    /// <summary>
    /// The stored goal is clamped again on every read, so a value that is out of range or edited by
    /// hand is corrected.
    /// </summary>
    public VirdHedefi? Hedef { get => Oku<VirdHedefi>(HedefKey) is { } deger ? Sinirla(deger) : null; }

    public void HedefAyarla(VirdHedefi? hedef)
    {
        if (hedef is null)
        {
            Preferences.Remove(HedefKey);
        }
        else
        {
            Yaz(HedefKey, Sinirla(hedef));
        }
        Degisti?.Invoke();
    }

    /// <summary>Hedef türüne göre izin verilen en büyük günlük miktar.</summary>
    public static int EnCokMiktar(VirdTuru tur) => tur switch
    {
        VirdTuru.Ayet => 6236,
        VirdTuru.Cuz => CuzHesaplayici.CuzSayisi,
        _ => SayfaGezinme.SayfaSayisi,
    };

    /// <summary>
    /// An undefined type becomes Sayfa, and its upper limit comes out of EnCokMiktar's default
    /// branch as 604; for example (Cuz, 45) becomes (Cuz, 30) and (Ayet, 0) becomes (Ayet, 1).
    /// </summary>
    private static VirdHedefi Sinirla(VirdHedefi h) => new(
        System.Enum.IsDefined(h.Tur) ? h.Tur : VirdTuru.Sayfa,
        Math.Clamp(h.Miktar, 1, EnCokMiktar(h.Tur)));

    public VirdHatirlatmaAyari HatirlatmaAyari => Oku<VirdHatirlatmaAyari>(HatirlatmaKey) ?? VirdHatirlatmaAyari.Varsayilan;

    public void HatirlatmaAyarla(bool acik, TimeOnly saat)
    {
        // The time is stored as minutes since midnight, so 21:30 becomes 1290.
        Yaz(HatirlatmaKey, new VirdHatirlatmaAyari(acik, saat.Hour * 60 + saat.Minute));
        Degisti?.Invoke();
    }

    public async Task AyetOkunduAsync(int sureNo, int ayetNo)
    {
        // Only the surah number and a positive verse are checked here; a verse beyond the surah's
        // length is left to the calculations below.
        if (sureNo is < 1 or > SureGezinme.SureSayisi || ayetNo < 1)
        {
            return;
        }

        int[] sayilar = await AyetSayilariAsync();
        // Surah numbers outside 1..114 map to a count of 0 instead of indexing past the array.
        int? cuz = HatimIlerleme.TamamlananCuz(sureNo, ayetNo, s => s is >= 1 and <= SureGezinme.SureSayisi ? sayilar[s] : 0);
        // CuzDegistir toggles, so calling it on a part already marked as read would unmark it;
        // hence the check first.
        if (cuz is int cuzNo && !_depo.OkunanCuzler().Contains(cuzNo))
        {
            _depo.CuzDegistir(cuzNo);
        }
        // The part number is passed on even when it was already marked as read.
        Kaydet(d => VirdHesabi.Kaydet(d, Bugun, null, new AyetKonumu(sureNo, ayetNo), cuz));
        Degisti?.Invoke();
        AyetBildirildi?.Invoke(sureNo, ayetNo);
    }

    public void SayfaOkundu(int sayfaNo)
    {
        // Pages outside 1..604 are ignored without raising any event.
        if (sayfaNo is < 1 or > SayfaGezinme.SayfaSayisi)
        {
            return;
        }
        Kaydet(d => VirdHesabi.Kaydet(d, Bugun, sayfaNo, null, null));
        Degisti?.Invoke();
        SayfaBildirildi?.Invoke(sayfaNo);
    }

    /// <summary>
    /// Null whenever no goal is set.
    /// </summary>
    public VirdIlerlemesi? Ilerleme() =>
        Hedef is { } hedef ? VirdHesabi.Ilerleme(DurumOku(), hedef, Bugun) : null;

    public HatimOzeti HatimOzeti() => HatimIlerleme.Ozet(_depo.OkunanCuzler());

    /// <summary>Başka bir yerden yapılan hatim değişikliğini dinleyicilere bildirir.</summary>
    public void HatimDegistiBildir() => Degisti?.Invoke();

    private async Task<int[]> AyetSayilariAsync()
    {
        // Fast path without the semaphore once the cache exists.
        if (_ayetSayilari is { } onbellek)
        {
            return onbellek;
        }

        await _onbellekKilit.WaitAsync();
        try
        {
            // Checked again under the semaphore, so concurrent first callers build the array only
            // once.
            if (_ayetSayilari is null)
            {
                IKuranSaglayici saglayici = await _kuran.GetAsync();
                var sayilar = new int[SureGezinme.SureSayisi + 1];
                foreach (Sure sure in await saglayici.SureleriGetirAsync())
                {
                    if (sure.No is >= 1 and <= SureGezinme.SureSayisi)
                    {
                        sayilar[sure.No] = sure.AyetSayisi;
                    }
                }
                _ayetSayilari = sayilar;
            }
            return _ayetSayilari;
        }
        finally
        {
            _onbellekKilit.Release();
        }
    }

    /// <summary>
    /// With no state saved, or a corrupt one, progress starts empty and dated today.
    /// </summary>
    private VirdDurumu DurumOku() => Oku<VirdDurumu>(DurumKey) ?? new VirdDurumu { Gun = Bugun };

    private void Kaydet(Func<VirdDurumu, VirdDurumu> degistir)
    {
        lock (_kilit)
        {
            // Read and write happen inside the same lock, so no update is lost between them.
            Yaz(DurumKey, degistir(DurumOku()));
        }
    }

    private static T? Oku<T>(string anahtar) where T : class
    {
        string ham = Preferences.Get(anahtar, "");
        if (string.IsNullOrWhiteSpace(ham))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(ham);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Bozuk kayıt silinir; varsayılan değerle devam edilir.
            Preferences.Remove(anahtar);
            // A corrupt record is deleted, so the next read also returns null and the caller's
            // default applies.
            return null;
        }
    }

    private static void Yaz<T>(string anahtar, T deger) =>
        Preferences.Set(anahtar, JsonSerializer.Serialize(deger));
}
/// <summary>Vird hatırlatma ayarı: günlük saat + açık/kapalı (varsayılan kapalı/21:00).</summary>
public sealed record VirdHatirlatmaAyari(bool Acik, int Dakika)
{
    /// <summary>
    /// 21 * 60 = 1260 minutes, which is 21:00 and switched off.
    /// </summary>
    public static readonly VirdHatirlatmaAyari Varsayilan = new(false, 21 * 60);

    /// <summary>
    /// Out-of-range minutes are clamped before being split; 1500 becomes 1439, that is 23:59, and
    /// -5 becomes 00:00.
    /// </summary>
    public TimeOnly Saat => new(Math.Clamp(Dakika, 0, 1439) / 60, Math.Clamp(Dakika, 0, 1439) % 60);
}
