/*
 * Models a user's prayer entry and turns pasted list text into three results: entries to add,
 * scripture links to attach to existing entries, and reasons for skipped lines. Ayristir reads
 * each line and peels off an optional trailing scripture tag. It then splits the name from the
 * target through AdVeHedef and sorts the line by checking existing and already-seen names
 * case-insensitively. ZikirListesiSonucu carries the three lists back to the caller. Zikir
 * validates its fields in the constructor, and Degistir builds changed copies through that same
 * constructor, so every copy passes the same checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace HusuVakti.Core.Zikir;

/// <summary>Zikir listesinden eklenecek satır: ad, isteğe bağlı hedef ve Kur'an bağı.</summary>
public sealed record ZikirSatiri(string Ad, int? Hedef, KuranBagi? KuranBagi = null);

/// <summary>Mevcut bir zikre eklenecek Kur'an bağı.</summary>
public sealed record ZikirBagGuncellemesi(string Ad, KuranBagi KuranBagi);

/// <summary>Zikir listesi ayrıştırmasında bir satırın neden işleme alınmadığı.</summary>
public enum ZikirAtlamaNedeni { Bos, Sinir, CokUzun, ZatenVar, Tekrar, GecersizKuranBagi }

/// <summary>
/// SatirNo is 1-based over all lines, blank ones included, so it matches the line the user sees.
/// </summary>
public sealed record AtlananZikirSatiri(int SatirNo, string Metin, ZikirAtlamaNedeni Neden);

public sealed class ZikirListesiSonucu
{
    public ZikirListesiSonucu(
        IReadOnlyList<ZikirSatiri> eklenecekler,
        IReadOnlyList<AtlananZikirSatiri> atlananlar,
        IReadOnlyList<ZikirBagGuncellemesi>? bagEklenecekler = null)
    {
        // A missing link list becomes an empty one, so BagEklenecekler is never null.
        BagEklenecekler = bagEklenecekler ?? [];
        Eklenecekler = eklenecekler;
        Atlananlar = atlananlar;
    }

    public IReadOnlyList<ZikirBagGuncellemesi> BagEklenecekler { get; }

    public IReadOnlyList<ZikirSatiri> Eklenecekler { get; }

    public IReadOnlyList<AtlananZikirSatiri> Atlananlar { get; }

    /// <summary>Kullanıcıya gösterilecek atlamalar — boş satırlar hariç.</summary>
    public IReadOnlyList<AtlananZikirSatiri> GorunenAtlananlar
        => [.. Atlananlar.Where(a => a.Neden != ZikirAtlamaNedeni.Bos)];

    /// <summary>Hedefi olan eklenecek zikir sayısı.</summary>
    public int HedefliSayisi => Eklenecekler.Count(z => z.Hedef is not null);
}

/// <summary>
/// Zikir listesi metnini satırlara ayırır. Satır sonundaki sayı hedeftir; ad ve hedef gerektiğinde
/// satırın son "|" karakteriyle ayrılır.
/// </summary>
public static class ZikirListesiAyristirici
{
    /// <summary>Bir defada işlenebilecek en çok dolu satır; fazlası Sinir nedeniyle atlanır.</summary>
    public const int SatirEnCok = 300;

    public static ZikirListesiSonucu Ayristir(
        string metin,
        IEnumerable<string> mevcutAdlar,
        int adEnCok = Zikir.AdEnCok,
        IEnumerable<string>? bagliMevcutAdlar = null,
        Func<int, int>? sureAyetSayisi = null)
    {
        var bagEklenecekler = new List<ZikirBagGuncellemesi>();
        // Holds existing names that already carry a link. A line can attach a link only to an
        // existing name outside this set, and adding the name here stops a second link for it in
        // the same paste.
        var baglanabilirAdlar = new HashSet<string>(
            (bagliMevcutAdlar ?? Array.Empty<string>()).Select(x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var eklenecekler = new List<ZikirSatiri>();
        var atlananlar = new List<AtlananZikirSatiri>();
        // Names are compared trimmed and case-insensitively, so "Salavat" in the list matches an
        // existing "salavat".
        var mevcut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ad in mevcutAdlar ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(ad)) mevcut.Add(ad.Trim());
        var yeni = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All three line-ending styles are split, and empty pieces are kept so line numbers stay
        // aligned.
        var satirlar = (metin ?? string.Empty).Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        var kabulEdilen = 0;
        for (var i = 0; i < satirlar.Length; i++)
        {
            var satirNo = i + 1;
            var satir = satirlar[i].Trim();
            if (satir.Length == 0) { atlananlar.Add(new(satirNo, string.Empty, ZikirAtlamaNedeni.Bos)); continue; }
            // The cap counts every non-blank line, including ones later skipped for other reasons.
            // From the 301st non-blank line onward, every line is skipped with Sinir.
            if (++kabulEdilen > SatirEnCok) { atlananlar.Add(new(satirNo, satir, ZikirAtlamaNedeni.Sinir)); continue; }
            KuranBagi? kuranBagi = null;
            // Matches a trailing tag such as "[Kuran 2:255]" or "[kur'an 1:1-7]". Only the
            // reference inside, for example "2:255", is passed to KuranBagi.TryAyristir.
            var bag = Regex.Match(satir,
                @"\s*\[\s*kur['’]?an\s+(?<ref>[0-9]{1,3}\s*:\s*[0-9]{1,3}(?:\s*[-–]\s*[0-9]{1,3})?)\s*\]\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (bag.Success)
            {
                // An unparsable reference, or one rejected by the optional verse-count check,
                // skips the whole line rather than adding the name without its link.
                if (!KuranBagi.TryAyristir(bag.Groups["ref"].Value, out kuranBagi)
                    || (sureAyetSayisi is not null && !kuranBagi.Gecerli(sureAyetSayisi)))
                {
                    atlananlar.Add(new(satirNo, satir, ZikirAtlamaNedeni.GecersizKuranBagi));
                    continue;
                }
                // The tag is cut off before the name is read, and a line that held only a tag
                // counts as blank.
                satir = satir[..bag.Index].Trim();
                if (satir.Length == 0) { atlananlar.Add(new(satirNo, satir, ZikirAtlamaNedeni.Bos)); continue; }
            }
            var (ad, hedef) = AdVeHedef(satir);
            // Length is checked before any name lookup, so an overlong name is reported as CokUzun
            // even when it already exists.
            if (ad.Length > adEnCok) atlananlar.Add(new(satirNo, satir, ZikirAtlamaNedeni.CokUzun));
            else if (mevcut.Contains(ad))
            {
                // An existing name becomes a link update only if the line carries a link and the
                // name was not already linked. Otherwise the line is skipped as ZatenVar.
                if (kuranBagi is not null && baglanabilirAdlar.Add(ad))
                    bagEklenecekler.Add(new(ad, kuranBagi));
                else
                    atlananlar.Add(new(satirNo, satir, ZikirAtlamaNedeni.ZatenVar));
            }
            else if (!yeni.Add(ad)) atlananlar.Add(new(satirNo, satir, ZikirAtlamaNedeni.Tekrar));
            else eklenecekler.Add(new(ad, hedef, kuranBagi));
        }
        return new(eklenecekler, atlananlar, bagEklenecekler);
    }

    /// <summary>
    /// Matches a number after whitespace at the end of the line, optionally followed by defa, kez
    /// or adet and then a parenthesised remark. For example, "Estağfirullah 100 kez (sabah)" yields
    /// 100.
    /// </summary>
    private static readonly Regex SonSayi = new(
        @"\s(?<n>[0-9]{1,9})(?:\s*(?:defa|kez|adet))?(?:\s*\([^()]*\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex Rakamlar = new(
        @"^[0-9]{1,9}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static (string Ad, int? Hedef) AdVeHedef(string satir)
    {
        // Ayrıcı, adın içinde anlamlı olabilir; yalnız hedef tam rakam olduğunda açık bir söz sözdizimi sayılır.
        var ayrac = satir.LastIndexOf('|');
        // A "|" at index 0 is not treated as a separator. If the part after the last "|" is not
        // all digits, the line falls through to the trailing-number rule, so a name like "A|B"
        // stays whole.
        if (ayrac > 0)
        {
            var ad = satir[..ayrac].Trim();
            var hedef = satir[(ayrac + 1)..].Trim();
            // For example, "Subhanallah | 33" becomes the name "Subhanallah" with target 33.
            if (ad.Length > 0 && Rakamlar.IsMatch(hedef))
                return (ad, HedefParcasiAyristir(hedef));
        }

        var eslesme = SonSayi.Match(satir);
        // In this path the whole line stays the name, number included. "Elhamdulillah 33 defa"
        // keeps that full text as its name with target 33. A bare "33" has no whitespace or name
        // before its digits, so it gets no target.
        return eslesme.Success && satir[..eslesme.Index].Trim().Length > 0
            ? (satir, HedefParcasiAyristir(eslesme.Groups["n"].Value))
            : (satir, null);
    }

    /// <summary>
    /// Nine digits or fewer always fit in an int. A value that ZikirHedefleri.Gecerli rejects gives
    /// no target instead of skipping the line.
    /// </summary>
    private static int? HedefParcasiAyristir(string parca)
        => ZikirHedefleri.Gecerli(int.Parse(parca, CultureInfo.InvariantCulture)) ? int.Parse(parca, CultureInfo.InvariantCulture) : null;
}

/// <summary>Kullanıcının zikir kaydı.</summary>
public sealed class Zikir
{
    public const int AdEnCok = 150;

    /// <summary>Kişisel notun en çok karakter sayısı.</summary>
    public const int NotEnCok = 2000;

    public string? KisiselNot { get; }

    public string Id { get; }
    public string Ad { get; }

    public KuranBagi? KuranBagi { get; }

    /// <summary>Hedef çekim sayısı — null serbest zikir; aksi hâlde 1..99999.</summary>
    public int? Hedef { get; }
    public int? DuaId { get; }
    public int Sira { get; }

    public DateTimeOffset OlusturmaUtc { get; }

    public string? HazirAnahtar { get; }

    public Zikir(string id, string ad, int? hedef, int? duaId, int sira, DateTimeOffset olusturmaUtc, string? hazirAnahtar = null,
        KuranBagi? kuranBagi = null, string? kisiselNot = null)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Zikir kimliği boş olamaz.", nameof(id));
        // The stored name is trimmed, and the length limit applies to the trimmed text.
        var temiz = (ad ?? string.Empty).Trim();
        if (temiz.Length == 0)
            throw new ArgumentException("Zikir adı boş olamaz.", nameof(ad));
        if (temiz.Length > AdEnCok)
            throw new ArgumentException($"Zikir adı en çok {AdEnCok} karakter olabilir.", nameof(ad));
        if (!ZikirHedefleri.Gecerli(hedef))
            throw new ArgumentOutOfRangeException(nameof(hedef), "Hedef null ya da 1..99999 olmalı.");
        // A blank note is stored as null, and the length limit applies after trimming.
        var not = string.IsNullOrWhiteSpace(kisiselNot) ? null : kisiselNot.Trim();
        if (not?.Length > NotEnCok)
            throw new ArgumentException($"Not en çok {NotEnCok} karakter olabilir.", nameof(kisiselNot));

        KuranBagi = kuranBagi;
        KisiselNot = not;
        Id = id;
        Ad = temiz;
        Hedef = hedef;
        DuaId = duaId;
        Sira = sira;
        OlusturmaUtc = olusturmaUtc;
        // A blank key becomes null, but a non-blank one is stored without trimming.
        HazirAnahtar = string.IsNullOrWhiteSpace(hazirAnahtar) ? null : hazirAnahtar;
    }

    /// <summary>
    /// Gives 32 hex digits with no hyphens.
    /// </summary>
    public static string YeniId() => Guid.NewGuid().ToString("N");

    // Null olabilen alanlar ayrı bir *Degistir bayrağıyla değiştirilir; bayrak yoksa mevcut değer korunur.
    public Zikir Degistir(
        string? ad = null,
        int? hedef = null, bool hedefiDegistir = false,
        int? sira = null,
        KuranBagi? kuranBagi = null, bool bagiDegistir = false,
        string? kisiselNot = null, bool notuDegistir = false)
        => new(Id, ad ?? Ad, hedefiDegistir ? hedef : Hedef, DuaId, sira ?? Sira, OlusturmaUtc, HazirAnahtar,
            bagiDegistir ? kuranBagi : KuranBagi, notuDegistir ? kisiselNot : KisiselNot);
}
