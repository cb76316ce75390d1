/*
 * Reads Quran content asynchronously from a read-only SQLite file: surahs, verses with
 * transliteration and translation, verse pages, juz page ranges, a daily verse and text search.
 * The surah list, the translation sources and the search index are loaded on first use and then
 * kept for the instance's lifetime. When no translation source is named, methods fall back to the
 * first source in alphabetical order from MealKaynaklariGetirAsync. Page and juz lookups depend on
 * each Ayet row's SayfaNo.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Icerik;
using HusuVakti.Core.Text;
using SQLite;

namespace HusuVakti.Core.Kuran;

/// <summary>
/// SQLite veritabanı üzerinden Kuran içeriği: sure listesi, Arapça ayetler,
/// okunuş ve meal. Meal tablosunda birden çok kaynak var → varsayılan ilk kaynak.
/// </summary>
public sealed class SqliteKuranSaglayici : IKuranSaglayici
{
    /// <summary>
    /// The connection is opened read-only with shared cache, and nothing in this class writes to
    /// the database.
    /// </summary>
    private readonly SQLiteAsyncConnection _baglanti;

    private IReadOnlyList<Sure>? _sureOnbellek;
    private IReadOnlyList<string>? _kaynakOnbellek;
    /// <summary>
    /// Pairs each verse with one folded string of its translation, transliteration and surah names.
    /// AramaIndeksiAsync builds it once.
    /// </summary>
    private List<(AyetGorunumu Ayet, string Folded)>? _aramaIndeks;

    public SqliteKuranSaglayici(string dbYolu)
    {
        _baglanti = new SQLiteAsyncConnection(
            dbYolu,
            SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache);
    }

    /// <summary>
    /// The ??= stores the ordered list after the first query. Later calls, including every
    /// SureGetirAsync, reuse it.
    /// </summary>
    public async Task<IReadOnlyList<Sure>> SureleriGetirAsync() =>
        _sureOnbellek ??= await _baglanti.Table<Sure>()
            .OrderBy(s => s.No)
            .ToListAsync();

    /// <summary>
    /// Does a linear lookup in the cached list, and an unknown number gives null.
    /// </summary>
    public async Task<Sure?> SureGetirAsync(int sureNo) =>
        (await SureleriGetirAsync()).FirstOrDefault(s => s.No == sureNo);

    /// <summary>
    /// Bir surenin ayetleri: Arapça + okunuş + (varsa) seçili kaynaktan meal.
    /// Meal kaynağı verilmezse (mealKaynak null) ilk kaynağa düşer.
    /// </summary>
    public async Task<IReadOnlyList<AyetGorunumu>> SureAyetleriGetirAsync(
        int sureNo, string? mealKaynak = null)
    {
        // A blank or whitespace-only name counts as not given.
        var kaynak = string.IsNullOrWhiteSpace(mealKaynak)
            ? (await MealKaynaklariGetirAsync()).FirstOrDefault()
            : mealKaynak;

        var ayetler = await _baglanti.Table<Ayet>()
            .Where(a => a.SureNo == sureNo)
            .OrderBy(a => a.AyetNo)
            .ToListAsync();

        // Maps AyetNo to text. If a source has two rows for one verse, the later row read
        // overwrites the earlier one.
        var mealHarita = new Dictionary<int, string>();
        if (!string.IsNullOrWhiteSpace(kaynak))
        {
            var mealler = await _baglanti.Table<MealKaydi>()
                .Where(m => m.SureNo == sureNo && m.Kaynak == kaynak)
                .ToListAsync();
            foreach (var k in mealler)
            {
                mealHarita[k.AyetNo] = k.Metin;
            }
        }

        // Verses with no translation row still appear, with null translation text.
        return ayetler
            .Select(a => new AyetGorunumu(
                a.SureNo,
                a.AyetNo,
                a.Arapca,
                a.Okunus,
                mealHarita.TryGetValue(a.AyetNo, out var m) ? m : null))
            .ToList();
    }

    /// <summary>
    /// DISTINCT with ORDER BY makes the first element a stable default. An empty result is cached
    /// too, so the query runs only once.
    /// </summary>
    public async Task<IReadOnlyList<string>> MealKaynaklariGetirAsync() =>
        _kaynakOnbellek ??= (await _baglanti.QueryAsync<KaynakSatiri>(
                "SELECT DISTINCT Kaynak FROM Meal ORDER BY Kaynak"))
            .Select(x => x.Kaynak)
            .ToList();

    /// <summary>
    /// Row shape for the raw query; SQLite-net fills it by matching the Kaynak column name.
    /// </summary>
    private sealed class KaynakSatiri
    {
        public string Kaynak { get; set; } = "";
    }

    /// <summary>
    /// Günün ayeti: güne göre seçilen sıradaki ayet ve ilk kaynaktan meali.
    /// Ayet yoksa null.
    /// </summary>
    public async Task<AyetGorunumu?> GununAyetiAsync(IClock saat)
    {
        ArgumentNullException.ThrowIfNull(saat);
        // The row count is passed to GunlukSecici.GununIndeksi. Its result is used as a zero-based
        // offset into all verses ordered by surah, then verse. An empty table returns null before
        // any index is computed.
        var toplam = await _baglanti.Table<Ayet>().CountAsync();
        if (toplam == 0)
        {
            return null;
        }

        var ofset = GunlukSecici.GununIndeksi(saat, toplam);
        var ayet = (await _baglanti.QueryAsync<Ayet>(
                "SELECT * FROM Ayet ORDER BY SureNo, AyetNo LIMIT 1 OFFSET ?",
                ofset))
            .FirstOrDefault();
        // Covers an offset past the last row, which returns no rows.
        if (ayet is null)
        {
            return null;
        }

        // Always uses the first source, whatever source the reader has chosen.
        var kaynak = (await MealKaynaklariGetirAsync()).FirstOrDefault();
        string? mealMetni = null;
        if (!string.IsNullOrWhiteSpace(kaynak))
        {
            var meal = (await _baglanti.QueryAsync<MealKaydi>(
                    "SELECT * FROM Meal WHERE SureNo=? AND AyetNo=? AND Kaynak=? LIMIT 1",
                    ayet.SureNo, ayet.AyetNo, kaynak))
                .FirstOrDefault();
            mealMetni = meal?.Metin;
        }

        return new AyetGorunumu(ayet.SureNo, ayet.AyetNo, ayet.Arapca, ayet.Okunus, mealMetni);
    }

    /// <summary>
    /// Ayet arama: 2 harften kısa sorgu boş döner. İlk çağrıda meal, okunuş
    /// ve sure adlarından katlanmış bir indeks bellekte kurulur; sonrası
    /// sıralı Contains taraması, en çok limit kadar sonuç.
    /// </summary>
    public async Task<IReadOnlyList<AyetGorunumu>> AyetAraAsync(
        string? sorgu, int limit = 40)
    {
        // Null becomes empty. After trimming, fewer than two characters returns an empty result
        // without building the index.
        string q = (sorgu ?? "").Trim();
        if (q.Length < 2)
        {
            return Array.Empty<AyetGorunumu>();
        }

        var indeks = await AramaIndeksiAsync();
        // The query is folded the same way as the index, and matching is an ordinal substring test
        // on the folded forms.
        var katlanmis = TurkishFold.Fold(q);
        var sonuclar = new List<AyetGorunumu>();
        foreach (var (ayet, folded) in indeks)
        {
            if (!folded.Contains(katlanmis, StringComparison.Ordinal))
            {
                continue;
            }

            sonuclar.Add(ayet);
            // Scanning follows surah and verse order, so the first matches in book order are
            // returned, up to limit (default 40).
            if (sonuclar.Count >= limit)
            {
                break;
            }
        }

        return sonuclar;
    }

    /// <summary>Bellek-içi arama indeksi: tüm ayetler; Meal + Okunus + Sure ad katlanmış tek dize.</summary>
    private async Task<List<(AyetGorunumu Ayet, string Folded)>> AramaIndeksiAsync()
    {
        if (_aramaIndeks is not null)
        {
            return _aramaIndeks;
        }

        // The index always uses the first translation source, so searches don't follow the source
        // chosen for display.
        var kaynaklar = await MealKaynaklariGetirAsync();
        var kaynak = kaynaklar.FirstOrDefault() ?? "";

        var sureler = await SureleriGetirAsync();
        // TurkceAd and Transliterasyon are joined so that either one can match.
        var sureAd = sureler.ToDictionary(s => s.No, s => s.TurkceAd + " " + s.Transliterasyon);

        // The LEFT JOIN keeps verses that lack a translation in this source, with Meal set to
        // null.
        var satirlar = await _baglanti.QueryAsync<AramaSatiri>(
            "SELECT a.SureNo AS SureNo, a.AyetNo AS AyetNo, a.Arapca AS Arapca, " +
            "a.Okunus AS Okunus, m.Metin AS Meal FROM Ayet a " +
            "LEFT JOIN Meal m ON m.SureNo = a.SureNo AND m.AyetNo = a.AyetNo AND m.Kaynak = ? " +
            "ORDER BY a.SureNo, a.AyetNo", kaynak);

        var liste = new List<(AyetGorunumu, string)>(satirlar.Count);
        foreach (var s in satirlar)
        {
            var ayet = new AyetGorunumu(s.SureNo, s.AyetNo, s.Arapca, s.Okunus, s.Meal);
            var sureAdi = sureAd.TryGetValue(s.SureNo, out var ad) ? ad : "";
            // A null Meal or Okunus is interpolated as empty, and Arapca is not part of the
            // searchable text.
            var folded = TurkishFold.Fold($"{s.Meal} {s.Okunus} {sureAdi}");
            liste.Add((ayet, folded));
        }

        // Assigned only after the full list is built.
        _aramaIndeks = liste;
        return liste;
    }

    /// <summary>
    /// The column aliases in the queries match these property names so SQLite-net can map them.
    /// Both the search query and the page query use this type.
    /// </summary>
    private sealed class AramaSatiri
    {
        public int SureNo { get; set; }
        public int AyetNo { get; set; }
        public string Arapca { get; set; } = "";
        public string? Okunus { get; set; }
        public string? Meal { get; set; }
    }

    public async Task<IReadOnlyList<AyetGorunumu>> SayfaAyetleriAsync(
        int sayfaNo, string? mealKaynak = null)
    {
        // Page numbers outside 1–604 return an empty list without querying.
        if (sayfaNo < 1 || sayfaNo > SayfaGezinme.SayfaSayisi)
        {
            return Array.Empty<AyetGorunumu>();
        }

        var kaynak = string.IsNullOrWhiteSpace(mealKaynak)
            ? (await MealKaynaklariGetirAsync()).FirstOrDefault()
            : mealKaynak;

        // Meal LEFT JOIN: meal yoksa null gelsin, düşürmesin.
        var satirlar = await _baglanti.QueryAsync<AramaSatiri>(
            "SELECT a.SureNo AS SureNo, a.AyetNo AS AyetNo, a.Arapca AS Arapca, " +
            "a.Okunus AS Okunus, m.Metin AS Meal " +
            "FROM Ayet a LEFT JOIN Meal m ON m.SureNo = a.SureNo AND m.AyetNo = a.AyetNo AND m.Kaynak = ? " +
            "WHERE a.SayfaNo = ? ORDER BY a.SureNo, a.AyetNo",
            kaynak ?? "", sayfaNo);

        return satirlar
            .Select(s => new AyetGorunumu(s.SureNo, s.AyetNo, s.Arapca, s.Okunus, s.Meal))
            .ToList();
    }

    /// <summary>Bir ayetin Mushaf sayfası (favori→sayfada aç); bilinmiyorsa null.</summary>
    public async Task<int?> AyetinSayfasiAsync(int sureNo, int ayetNo)
    {
        var a = await _baglanti.Table<Ayet>()
            .Where(x => x.SureNo == sureNo && x.AyetNo == ayetNo)
            .FirstOrDefaultAsync();
        // Null when no row matches the surah and verse.
        return a?.SayfaNo;
    }

    /// <summary>Cüz sayfa aralığı: cüzün başladığı sayfa → sonraki cüz başlangıcından önceki ayetin sayfası. Geçersiz cüz/ayet yoksa null.</summary>
    public async Task<SayfaAraligi?> CuzSayfaAraligiAsync(int cuzNo)
    {
        // Only juz 1–30 are accepted.
        if (cuzNo is < 1 or > CuzHesaplayici.CuzSayisi)
        {
            return null;
        }

        // The start verse comes from CuzHesaplayici. If that verse is missing from the table, the
        // result is null.
        var baslangic = CuzHesaplayici.Baslangici(cuzNo);
        var ilk = await AyetinSayfasiAsync(baslangic.SureNo, baslangic.AyetNo);
        if (ilk is null)
        {
            return null;
        }

        // The last juz runs to page 604, so no following start is needed.
        if (cuzNo == CuzHesaplayici.CuzSayisi)
        {
            return new SayfaAraligi(ilk.Value, SayfaGezinme.SayfaSayisi);
        }

        var sonraki = CuzHesaplayici.Baslangici(cuzNo + 1);
        // Picks the verse just before the next juz's start in surah-verse order, and its page ends
        // the range. When the next juz starts mid-page, that end page is also the next juz's first
        // page.
        var onceki = (await _baglanti.QueryAsync<Ayet>(
                "SELECT * FROM Ayet WHERE SureNo < ? OR (SureNo = ? AND AyetNo < ?) " +
                "ORDER BY SureNo DESC, AyetNo DESC LIMIT 1",
                sonraki.SureNo, sonraki.SureNo, sonraki.AyetNo))
            .FirstOrDefault();
        return onceki is null ? null : new SayfaAraligi(ilk.Value, onceki.SayfaNo);
    }
}

public static class SureArama
{
    /// <summary>
    /// Sure araması: rakamsa numara başlangıcı, aksi halde ad veya
    /// transliterasyon katlanmış-içerir; boş sorgu tümünü döner.
    /// </summary>
    public static IReadOnlyList<Sure> Ara(IReadOnlyList<Sure> sureler, string? sorgu)
    {
        ArgumentNullException.ThrowIfNull(sureler);
        var q = (sorgu ?? "").Trim();
        if (q.Length == 0)
        {
            // An empty or whitespace query returns the input list itself.
            return sureler;
        }

        // Rakamsa numara başlangıcı, aksi ad(+transliterasyon) katlanmış-içerir.
        if (q.All(char.IsDigit))
        {
            // An all-digit query matches by number prefix, so "11" finds 11 and 110 to 114.
            return sureler
                .Where(s => s.No.ToString().StartsWith(q, StringComparison.Ordinal))
                .ToList();
        }

        // Otherwise the folded query is looked for in both folded names, and a match in either
        // keeps the surah.
        var katlanmis = TurkishFold.Fold(q);
        return sureler
            .Where(s => TurkishFold.Fold(s.TurkceAd).Contains(katlanmis, StringComparison.Ordinal)
                     || TurkishFold.Fold(s.Transliterasyon).Contains(katlanmis, StringComparison.Ordinal))
            .ToList();
    }
}

/// <summary>Sure detayında önceki/sonraki sure gezinmesi.</summary>
public static class SureGezinme
{
    /// <summary>
    /// Valid surah numbers are 1–114. Sonraki and Onceki return null at either end or outside that
    /// range.
    /// </summary>
    public const int SureSayisi = 114;

    private static bool Gecerli(int n) => n is >= 1 and <= SureSayisi;

    /// <summary>Sonraki sure no; son sure veya geçersiz girdide null.</summary>
    public static int? Sonraki(int sureNo) =>
        Gecerli(sureNo) && sureNo < SureSayisi ? sureNo + 1 : null;

    /// <summary>Önceki sure no; ilk sure veya geçersiz girdide null.</summary>
    public static int? Onceki(int sureNo) =>
        Gecerli(sureNo) && sureNo > 1 ? sureNo - 1 : null;
}
