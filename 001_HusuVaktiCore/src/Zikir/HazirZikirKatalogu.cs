/*
 * Turns a JSON catalog of recitation definitions into resolved, display-ready choices. Oku
 * deserializes the JSON and rejects unsupported versions or missing fields. Gomulu does that once
 * for the embedded resource and caches the result. Coz then resolves names through the caller's
 * field reader. Invalid entries are collected as dropped keys instead of thrown, so one bad entry
 * never hides the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Hazır zikir kataloğu — gömülü kaynaktan okunan ana veri.
/// </summary>
public sealed class HazirZikirKatalogu
{
    /// <summary>Anlaşılan şema sürümü.</summary>
    public const int DesteklenenSurum = 1;

    /// <summary>Katalog dosyasının gömülü kaynak adı.</summary>
    public const string KaynakAdi = "HusuVakti.Core.Zikir.hazir-zikirler.json";

    /// <summary>Kısaltma işareti — kısaltılmış adların sonuna eklenir.</summary>
    public const string KisaltmaIsareti = "…";

    /// <summary>
    /// A JSON document without this property leaves it 0, which Oku rejects as unsupported.
    /// </summary>
    public int Surum { get; init; }
    /// <summary>
    /// The empty default applies only when the property is absent. An explicit JSON null overrides
    /// it, so Oku checks both lists for null.
    /// </summary>
    public IReadOnlyList<HazirZikirTanimi> Zikirler { get; init; } = Array.Empty<HazirZikirTanimi>();
    public IReadOnlyList<HazirTesbihatTanimi> Tesbihatlar { get; init; } = Array.Empty<HazirTesbihatTanimi>();

    private static readonly JsonSerializerOptions Secenekler = new() { PropertyNameCaseInsensitive = true };

    private static readonly object GomuluKilit = new();
    /// <summary>
    /// Set only after Oku succeeds, so a failed read leaves it null and the next Gomulu call tries
    /// again.
    /// </summary>
    private static HazirZikirKatalogu? _gomulu;

    /// <summary>Çözülmesi gereken tüm kayıtlar — tekilleştirilmiş.</summary>
    public IReadOnlyList<int> GerekenKayitlar() =>
        Zikirler.Select(z => z.Ad.Kayit).Distinct().ToList();

    /// <summary>Anahtara göre hazır zikir tanımı — yoksa <c>null</c>.</summary>
    public HazirZikirTanimi? ZikirTanimi(string? anahtar) =>
        anahtar is null ? null : Zikirler.FirstOrDefault(z => z.Anahtar == anahtar);

    /// <summary>Katalog JSON'unu okur ve sınar; bozuksa <see cref="InvalidDataException"/> fırlatır.</summary>
    public static HazirZikirKatalogu Oku(string json)
    {
        HazirZikirKatalogu? katalog;
        try
        {
            katalog = JsonSerializer.Deserialize<HazirZikirKatalogu>(json, Secenekler);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("Hazır zikir kataloğu okunamadı.", e);
        }

        if (katalog is null || katalog.Surum != DesteklenenSurum)
        {
            throw new InvalidDataException(
                $"Hazır zikir kataloğu sürümü desteklenmiyor: {katalog?.Surum}.");
        }

        // Every definition must have an Ad and a non-blank key, and every sequence step a
        // non-blank recitation key; range and cross-reference checks are left to Coz.
        if (katalog.Zikirler is null || katalog.Tesbihatlar is null
            || katalog.Zikirler.Any(z => z is null || z.Ad is null || string.IsNullOrWhiteSpace(z.Anahtar))
            || katalog.Tesbihatlar.Any(t => t is null || t.Adimlar is null
                || string.IsNullOrWhiteSpace(t.Anahtar)
                || t.Adimlar.Any(a => a is null || string.IsNullOrWhiteSpace(a.Zikir))))
        {
            throw new InvalidDataException("Hazır zikir kataloğunda eksik alan var.");
        }

        return katalog;
    }

    /// <summary>
    /// Gömülü kataloğu okur; ilk okumadan sonra bellekte tutulur.
    /// </summary>
    public static HazirZikirKatalogu Gomulu()
    {
        lock (GomuluKilit)
        {
            if (_gomulu is not null) return _gomulu;
            Stream? akim = typeof(HazirZikirKatalogu).Assembly.GetManifestResourceStream(KaynakAdi)
                ?? throw new InvalidDataException(
                    $"Gömülü hazır zikir kataloğu bulunamadı: {KaynakAdi}");
            using (akim)
            using (StreamReader okuyucu = new StreamReader(akim, Encoding.UTF8))
            {
                _gomulu = Oku(okuyucu.ReadToEnd());
                return _gomulu;
            }
        }
    }

    /// <summary>
    /// Kataloğu çözümler; geçersiz kayıtlar ilk hatada durmadan düşenlere eklenir.
    /// <paramref name="alanOku"/> fırlatırsa o kayıt düşer.
    /// </summary>
    public HazirZikirSecenekleri Coz(Func<int, string, string> alanOku)
    {
        ArgumentNullException.ThrowIfNull(alanOku);
        List<string> dusenler = new();

        // Zikirleri çöz; geçersiz ya da yinelenen anahtarlar düşer.
        Dictionary<string, HazirZikir> anahtaraGoreZikirler = new(StringComparer.Ordinal);
        List<HazirZikir> cozulmusZikirler = new();
        // Definitions are processed in catalog order, so when two share a key the first valid one
        // is kept and later ones are dropped.
        foreach (HazirZikirTanimi t in Zikirler)
        {
            string? ad = AdKes(t, alanOku);
            // Ayet is optional, but when present it needs Sure from 1 to 114 and Ayet of at least
            // 1; a definition without it skips this check.
            if (ad is null || !ZikirHedefleri.Gecerli(t.Hedef)
                || anahtaraGoreZikirler.ContainsKey(t.Anahtar)
                || t.Ayet is { } ay && (ay.Sure is < 1 or > SureGezinme.SureSayisi || ay.Ayet < 1))
            {
                // Dusenler is a plain list, so a key whose definitions are all rejected appears
                // once per rejection.
                dusenler.Add(t.Anahtar);
                continue;
            }
            HazirZikir zikir = new(t.Anahtar, ad, t.DuaId, t.Hedef, t.Ayet);
            anahtaraGoreZikirler[t.Anahtar] = zikir;
            cozulmusZikirler.Add(zikir);
        }

        // Tesbihatlar — bilinmeyen ya da kurala uymayan adımı olan bütünüyle düşer.
        List<HazirTesbihat> tesbihatlar = new();
        // Records every recitation key named in any step, including steps of sequences dropped
        // below, so such recitations never count as singles.
        HashSet<string> adimdaKullanilan = new(StringComparer.Ordinal);
        foreach (HazirTesbihatTanimi h in Tesbihatlar)
        {
            foreach (HazirTesbihatAdimTanimi a in h.Adimlar) adimdaKullanilan.Add(a.Zikir);
            List<HazirTesbihatAdimi> adimlar = new();
            // A sequence needs 1 to 20 steps; with zero steps this flag alone drops it.
            bool gecerli = h.Adimlar.Count is > 0 and <= 20;
            foreach (HazirTesbihatAdimTanimi a in h.Adimlar)
            {
                // Steps may refer only to recitations that survived above, so a dropped recitation
                // also drops every sequence using it.
                if (!anahtaraGoreZikirler.TryGetValue(a.Zikir, out HazirZikir? referans)
                    || a.Hedef is < 1 or > 99999)
                {
                    gecerli = false;
                    break;
                }
                adimlar.Add(new HazirTesbihatAdimi(referans, a.Hedef));
            }
            if (gecerli) tesbihatlar.Add(new HazirTesbihat(h.Anahtar, adimlar));
            else dusenler.Add(h.Anahtar);
        }

        // Tekliler: hiçbir tesbihat adımında geçmeyen zikirler.
        List<HazirZikir> tekliler = cozulmusZikirler.Where(z => !adimdaKullanilan.Contains(z.Anahtar)).ToList();

        return new HazirZikirSecenekleri(cozulmusZikirler, tekliler, tesbihatlar, dusenler);
    }

    /// <summary>Adı alanına göre okur, keser ve sınar; geçersizse <c>null</c>.</summary>
    private static string? AdKes(HazirZikirTanimi t, Func<int, string, string> alanOku)
    {
        // Only the "Turkce" and "Arapca" fields are accepted; any other field name drops the
        // definition without calling alanOku.
        if (t.Ad.Alan != "Turkce" && t.Ad.Alan != "Arapca") return null;
        string tam;
        try
        {
            tam = alanOku(t.Ad.Kayit, t.Ad.Alan);
        }
        catch (Exception)
        {
            return null;
        }
        string? kesik = t.Ad.Kes(tam);
        // A name with leading or trailing whitespace is rejected rather than trimmed.
        if (kesik is null || kesik.Trim().Length != kesik.Length) return null;
        string metin = t.Kisaltildi ? kesik + KisaltmaIsareti : kesik;
        int n = metin.Length;
        // The limit counts the appended marker: a 150-character cut marked as shortened becomes
        // 151 characters and is rejected.
        return n is > 0 and <= 150 ? metin : null;
    }
}
