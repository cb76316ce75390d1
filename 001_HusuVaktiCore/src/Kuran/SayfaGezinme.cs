/*
 * Pure page rules for the reader, called by views. SayfaGezinme makes single-page steps and maps
 * horizontal swipes to them according to the chosen direction. SayfaKonumu picks the view mode and
 * swipe motion, and decides which pages to keep loaded. It also decides when to follow the playing
 * verse's page, when a page counts as read, and which juz a page belongs to. Pages are bounded to
 * 1–604, and invalid input gives null rather than an exception.
 */
namespace HusuVakti.Core.Kuran;

public static class SayfaGezinme
{
    /// <summary>
    /// This page bound is also used by SayfaKonumu and the SQLite provider.
    /// </summary>
    public const int SayfaSayisi = 604;

    /// <summary>Sayfayı 1–604 aralığına kilitler.</summary>
    public static int Kistir(int sayfa) => Math.Clamp(sayfa, 1, SayfaSayisi);

    private static bool Gecerli(int s) => s is >= 1 and <= SayfaSayisi;

    /// <summary>Sonraki sayfa; son sayfa veya geçersiz girdide null.</summary>
    public static int? Sonraki(int sayfa) =>
        Gecerli(sayfa) && sayfa < SayfaSayisi ? sayfa + 1 : null;

    /// <summary>Önceki sayfa; ilk sayfa veya geçersiz girdide null.</summary>
    public static int? Onceki(int sayfa) =>
        Gecerli(sayfa) && sayfa > 1 ? sayfa - 1 : null;

    /// <summary>
    /// Yatay kaydırma hareketinin sayfa hedefi.
    /// Eşleme: Mushaf yönünde sağ = sonraki; Ters yönünde sağ = önceki.
    /// </summary>
    public static int? KaydirmaHedefi(int sayfa, KaydirmaYonu yon, YatayHareket hareket)
    {
        // Moves forward only for a right swipe in Mushaf direction or a left swipe in Ters
        // direction. The other two combinations go back.
        var ileri = (hareket == YatayHareket.Sag) == (yon == KaydirmaYonu.Mushaf);
        return ileri ? Sonraki(sayfa) : Onceki(sayfa);
    }
}

/// <summary>
/// Sayfa ↔ ayet-liste geçişi ve okunan-sayfa tutma mantığı. Saf mantık —
/// view'ler çağırır.
/// </summary>
public static class SayfaKonumu
{
    /// <summary>Profil numarasından görünüm modu (1 = Sayfa; diğerleri Ayet).</summary>
    public static OkuyucuGorunumu SayidanGorunume(int sayi) =>
        sayi == 1
            ? OkuyucuGorunumu.Sayfa
            : OkuyucuGorunumu.Ayet;

    /// <summary>Profil ayarından kaydırma yönü.</summary>
    public static KaydirmaYonu YonSec(bool tersCevir) =>
        tersCevir ? KaydirmaYonu.Ters : KaydirmaYonu.Mushaf;

    /// <summary>
    /// Sayfa sınırlarında (1–604) kalan adım hedefi; delta 0 veya sınır dışıysa null.
    /// </summary>
    public static int? Hedef(int sayfa, int delta)
    {
        // A delta of 0 gives null rather than the same page, so a no-op step has no target.
        if (delta == 0 || sayfa < 1 || sayfa > SayfaGezinme.SayfaSayisi)
        {
            return null;
        }

        // Adding in long stops a huge delta from wrapping around before the range check.
        // Hedef(600, 10) gives null and Hedef(5, -2) gives 3.
        var hedef = (long)sayfa + delta;
        return hedef < 1 || hedef > SayfaGezinme.SayfaSayisi ? null : (int)hedef;
    }

    /// <summary>Sayfa okurken yatay hareket: Mushaf'ta sağ = ileri, Ters'te sol = ileri.</summary>
    public static YatayHareket Hareket(KaydirmaYonu yon, bool ileri) =>
        ileri != (yon == KaydirmaYonu.Mushaf)
            ? YatayHareket.Sol
            : YatayHareket.Sag;

    /// <summary>Ayette okurken gözüken ayetin sayfası; geçersiz sayfa numarasında gösterilmez.</summary>
    public static int? AyettenSayfaya(int? ayetinSayfasi) =>
        ayetinSayfasi is >= 1 and <= SayfaGezinme.SayfaSayisi ? ayetinSayfasi : null;

    /// <summary>
    /// Sayfa okurken favori kalbi için seçilecek ayet: çalan ayet varsa o
    /// (sayfadaysa), yoksa sayfanın ilk ayeti; sayfa boşsa null.
    /// </summary>
    public static AyetKonumu? SayfadanAyete(
        IReadOnlyList<AyetKonumu> sayfadakiler,
        AyetKonumu? calan) =>
        sayfadakiler.Count == 0
            ? null
            : calan is { } c && sayfadakiler.Contains(c) ? c : sayfadakiler[0];

    /// <summary>
    /// Oynatıcı takibi: çalan ayetin sayfasına geçilecek hedef.
    /// Geçersiz sayfa, çalan = görünen ya da görünen sayfa önceki çalan
    /// sayfadan farklıysa (kullanıcı ayrılmış) takip yok.
    /// </summary>
    public static int? TakipHedefi(
        int gorunenSayfa, int? oncekiCalanSayfa, int calanSayfa) =>
        calanSayfa is < 1 or > SayfaGezinme.SayfaSayisi
        || gorunenSayfa is < 1 or > SayfaGezinme.SayfaSayisi
        || calanSayfa == gorunenSayfa
        || (oncekiCalanSayfa is { } onceki && onceki != gorunenSayfa)
            ? null
            : calanSayfa;

    /// <summary>
    /// Sayfadan ayrılışta "okundu" sayılır mı? Sadece peş peşe ileri ayrılış
    /// — geri ve uzak atlama (arama/numara) okundu sayılmaz.
    /// </summary>
    public static bool SayfaOkunduSayilir(int ayrilanSayfa, int yeniSayfa) =>
        ayrilanSayfa is >= 1 and < SayfaGezinme.SayfaSayisi
        && yeniSayfa == ayrilanSayfa + 1;

    /// <summary>
    /// Geçiş hazırlığı sayfaları: önceki, aktif, sonraki (sınırda komşusu
    /// olmayabilir). Aktif sayfa Kistir'lenir.
    /// </summary>
    public static IReadOnlyList<int> TutulacakSayfalar(int sayfa)
    {
        // Out-of-range input is clamped first. So 0 keeps pages 1 and 2, 700 keeps 603 and 604,
        // and interior pages keep three.
        var aktif = SayfaGezinme.Kistir(sayfa);
        var liste = new List<int>(3);
        if (aktif > 1)
        {
            liste.Add(aktif - 1);
        }

        liste.Add(aktif);
        if (aktif < SayfaGezinme.SayfaSayisi)
        {
            liste.Add(aktif + 1);
        }

        return liste;
    }

    /// <summary>
    /// Sayfanın cüzü: sayfayı kapsayan ilk aralığın 1-tabanlı sırası; yoksa null.
    /// </summary>
    public static int? CuzBul(int sayfa, IReadOnlyList<SayfaAraligi> araliklar)
    {
        // Ranges are scanned in order and the first match wins. The result is the list position
        // plus one, not a number stored in the range, and with overlapping ranges the earlier one
        // is reported.
        for (var i = 0; i < araliklar.Count; i++)
        {
            if (sayfa >= araliklar[i].IlkSayfa && sayfa <= araliklar[i].SonSayfa)
            {
                return i + 1;
            }
        }

        return null;
    }
}
