/*
 * Stores reading, memorization and hatim tracking as one JSON file and defines the data those
 * trackers change. Yukle and Kaydet share a lock. An existing file that could not be read blocks
 * saving, so the next load can recover it. A corrupt or unknown-version file is moved aside as
 * ".bozuk", and loading starts fresh. Saving writes a temporary file and then swaps it in.
 * OkumaTakibi counts chapter readings into the same TakipVerisi and ignores a quick repeat of the
 * same chapter from a different source.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HusuVakti.Core.Depolama;

namespace HusuVakti.Core.Kuran.Takip;

/// <summary>
/// Okuma/ezber/hatim kaydının dosyası. Sure okumaları
/// dosya uzunluğunu artırdığı için takip ayrı tutulur; ayarlar dosyasına
/// dokunmaz. Atomik yazma; bozuk dosya silinmez, yedeklenir.
/// </summary>
public sealed class JsonTakipDeposu
{
    /// <summary>
    /// Loading rejects versions below 1 or above this one, and saving always stamps this one.
    /// </summary>
    public const int GuncelSemaSurumu = 1;

    private readonly string _yol;
    /// <summary>
    /// Makes Yukle and Kaydet on one instance run one at a time, and guards _okunamadi between
    /// them.
    /// </summary>
    private readonly object _kilit = new();
    /// <summary>
    /// Set when the file existed but could not be read. While the file still exists, Kaydet refuses
    /// to write.
    /// </summary>
    private bool _okunamadi;

    public JsonTakipDeposu(string dosyaYolu)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dosyaYolu);
        _yol = dosyaYolu;
    }

    public TakipVerisi Yukle()
    {
        lock (_kilit)
        {
            // Cleared on every load, so a later successful load lifts the block on saving.
            _okunamadi = false;
            if (!File.Exists(_yol))
                return new TakipVerisi { Yeni = true };
            string metin;
            try
            {
                metin = DosyaOkuyucu.MetniOku(_yol);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Okunamayan mevcut dosya sıfır kabul edilmez: kaydetme atlanır
                // ki yeniden denendiğinde kaydı tutan asıl dosyaya dönülebilsin.
                _okunamadi = true;
                // Unlike the other fallbacks, this empty data is not flagged Yeni.
                return new TakipVerisi();
            }
            try
            {
                var deger = JsonSerializer.Deserialize<TakipVerisi>(metin, Secenekler);
                // A null result or an unknown version is sent to the corrupt-file path below by
                // throwing.
                if (deger is null || deger.SemaSurumu is < 1 or > GuncelSemaSurumu)
                    throw new JsonException("Şema sürümü tanınmıyor.");
                // The JSON may set a list to null explicitly. These lines restore empty lists so
                // callers can add to them.
                deger.Okumalar ??= new List<SureOkuma>();
                deger.Hatimler ??= new List<HatimKaydi>();
                deger.Ezberler ??= new List<SureEzber>();
                return deger;
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                // The corrupt file is moved aside rather than overwritten, and loading continues
                // with fresh data.
                BozukYedekle();
                return new TakipVerisi { Yeni = true };
            }
        }
    }

    public void Kaydet(TakipVerisi veri)
    {
        ArgumentNullException.ThrowIfNull(veri);
        lock (_kilit)
        {
            // Refuses to replace a file that existed but could not be read at load time. If that
            // file has since disappeared, saving goes ahead.
            if (_okunamadi && File.Exists(_yol))
                throw new IOException("Kayıt dosyası açılışta okunamadı; mevcut verinin üzerine yazılmaz.");
            // Stamps the version on the caller's own object before serializing.
            veri.SemaSurumu = GuncelSemaSurumu;
            var klasor = Path.GetDirectoryName(Path.GetFullPath(_yol));
            if (!string.IsNullOrEmpty(klasor))
                Directory.CreateDirectory(klasor);
            // The full text goes to ".tmp" first, so a failed write leaves the existing file
            // intact. File.Replace then swaps it over the old file, or File.Move places it when
            // there is no file yet.
            var gecici = _yol + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(veri, Secenekler));
            if (File.Exists(_yol))
                File.Replace(gecici, _yol, destinationBackupFileName: null);
            else
                File.Move(gecici, _yol);
        }
    }

    private void BozukYedekle()
    {
        try
        {
            // Overwrites any earlier ".bozuk" copy, so only the most recent corrupt file is kept.
            File.Move(_yol, _yol + ".bozuk", overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Yedekleme başarısız — yine de yeni veriyle devam edilir.
        }
    }

    /// <summary>
    /// Property names match regardless of case on read, and output is compact.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>
/// Sure okuma sayaçları.
/// <para>
/// Eş zamanlı sayım: aynı sure farklı kaynaktan kısa aralıkla ikinci kez
/// bildirilirse yalnız ilki sayılır.
/// </para>
/// </summary>
public sealed class OkumaTakibi
{
    private readonly TakipVerisi _veri;
    /// <summary>
    /// Last counted source and time for each chapter. It is held in memory only, so duplicate
    /// filtering starts over with each instance.
    /// </summary>
    private readonly Dictionary<int, (OkumaKaynagi Kaynak, DateTimeOffset Zaman)> _bekleyen = new();

    /// <summary>Aynı sureyi farklı kaynaktan bu süreden kısa sürede okuma paraziti penceresi.</summary>
    public static readonly TimeSpan CiftSayimPenceresi = TimeSpan.FromMinutes(60);

    public OkumaTakibi(TakipVerisi veri)
    {
        _veri = veri;
    }

    public int Sayi(int sureNo) => Bul(sureNo)?.Sayi ?? 0;

    public DateOnly? SonOkuma(int sureNo) => Bul(sureNo)?.SonOkuma;

    /// <summary>
    /// Sure okumasını yazar; pencere içindeki <b>farklı kaynak</b> tekrarını eler.
    /// <paramref name="yerelAn"/> yerel duvar saatidir; son okuma tarihi
    /// bundan alınır. false ⇒ geçersiz sure ya da tekrar elendi, sayı değişmedi.
    /// </summary>
    public bool Kaydet(int sureNo, OkumaKaynagi kaynak, DateTimeOffset yerelAn)
    {
        // Invalid chapter numbers are rejected before anything is recorded.
        if (sureNo is < 1 or > SureGezinme.SureSayisi) return false;
        // Filtering applies only when the previous report came from a different source. The same
        // source reporting again always counts.
        if (_bekleyen.TryGetValue(sureNo, out var onceki) && onceki.Kaynak != kaynak)
        {
            var aralik = yerelAn - onceki.Zaman;
            // E.g. source A at 10:00 and source B at 10:40 gives 40 minutes, which is inside the
            // window, so B is dropped. A negative gap, such as a clock moved back, still counts.
            if (aralik >= TimeSpan.Zero && aralik <= CiftSayimPenceresi)
            {
                // The pending entry is removed, so a third report of this chapter counts normally.
                _bekleyen.Remove(sureNo);
                return false;
            }
        }

        var kayit = Bul(sureNo);
        if (kayit is null)
        {
            kayit = new SureOkuma { SureNo = sureNo };
            _veri.Okumalar.Add(kayit);
        }
        kayit.Sayi++;
        // Takes the date from the wall-clock part of the given time, ignoring the offset.
        kayit.SonOkuma = DateOnly.FromDateTime(yerelAn.DateTime);
        // Only counted readings update the entry, so the window runs from the last reading that
        // counted.
        _bekleyen[sureNo] = (kaynak, yerelAn);
        return true;
    }

    /// <summary>
    /// Sayfada son ayeti bulunan, yani bu sayfada <b>biten</b> surelerin
    /// numara sırasıyla listesi; biten yoksa boş liste.
    /// </summary>
    public static IReadOnlyList<int> SayfadaBitenSureler(
        IReadOnlyList<AyetKonumu> sayfadakiler,
        Func<int, int> sureAyetSayisi)
    {
        // Numara sırasıyla — kayıt sırası sabit kalır.
        return sayfadakiler
            .Where(a => a.SureNo is >= 1 and <= SureGezinme.SureSayisi && a.AyetNo >= 1 && a.AyetNo == sureAyetSayisi(a.SureNo))
            .Select(a => a.SureNo)
            .Distinct()
            .OrderBy(s => s)
            .ToList();
    }

    /// <summary>
    /// Linear search that returns the first row for the chapter, or null.
    /// </summary>
    private SureOkuma? Bul(int sureNo) => _veri.Okumalar.FirstOrDefault(o => o.SureNo == sureNo);
}

/// <summary>Bir surenin okuma sayacı ve son okuma tarihi.</summary>
public sealed class SureOkuma
{
    public int SureNo { get; set; }
    public int Sayi { get; set; }
    public DateOnly? SonOkuma { get; set; }
}

/// <summary>Bitmiş veya sürmekte olan hatim kaydı.</summary>
public sealed class HatimKaydi
{
    /// <summary>
    /// Sequence number that HatimTakibi assigns as the previous record's number plus one.
    /// </summary>
    public int No { get; set; }
    /// <summary>
    /// Null when the start is unknown, e.g. after migration or when several juz were already read.
    /// </summary>
    public DateOnly? Baslangic { get; set; }
    /// <summary>
    /// Null while the reading is still in progress; HatimTakibi.Esitle stamps it on completion.
    /// </summary>
    public DateOnly? Bitis { get; set; }

    /// <summary>True once Bitis is stamped; derived, so it is not written to the file.</summary>
    [JsonIgnore]
    public bool Tamam => Bitis is not null;
}

/// <summary>Sure ezber ilerlemesi.</summary>
public sealed class SureEzber
{
    public int SureNo { get; set; }
    public DateOnly? Baslangic { get; set; }
    public int TekrarSayisi { get; set; }
    public DateOnly? SonTekrar { get; set; }

    /// <summary>
    /// Satır, başlangıcı bilinmeyen eski ezberden göçle oluşturulduysa true;
    /// başlangıç bu durumda boş kalır.
    /// </summary>
    public bool Goc { get; set; }
}

/// <summary>Takip dosyasının şemalı kök nesnesi.</summary>
public sealed class TakipVerisi
{
    /// <summary>
    /// Never written to JSON. Yukle sets it only for a missing or corrupt file.
    /// </summary>
    [JsonIgnore]
    public bool Yeni { get; set; }

    /// <summary>
    /// New data starts at the current version. Yukle rejects files whose version is out of range.
    /// </summary>
    public int SemaSurumu { get; set; } = JsonTakipDeposu.GuncelSemaSurumu;

    /// <summary>
    /// Yukle replaces a null from JSON with an empty list, so these lists are never null after
    /// loading.
    /// </summary>
    public List<SureOkuma> Okumalar { get; set; } = new();

    public List<HatimKaydi> Hatimler { get; set; } = new();

    public List<SureEzber> Ezberler { get; set; } = new();
}

/// <summary>Tek bir sure satırı.</summary>
public sealed record TakipSatiri(
    int SureNo,
    int AyetSayisi,
    int OkumaSayisi,
    DateOnly? SonOkuma,
    int EzberAyetSayisi,
    DateOnly? EzberBaslangic,
    int EzberTekrar,
    DateOnly? EzberSonTekrar);
