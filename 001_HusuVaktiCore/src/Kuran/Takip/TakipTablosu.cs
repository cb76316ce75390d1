/*
 * Builds the per-chapter rows shown on the main screen and the short texts displayed for each row.
 * Olustur joins the reading and memorization records from TakipVerisi with verse counts supplied
 * by the caller. EnCokOkunana reorders those rows. RozetMetni and ErisilebilirAd turn the counts
 * into a visual badge and a screen-reader label.
 */
namespace HusuVakti.Core.Kuran.Takip;

/// <summary>
/// Ana ekranda gösterilen değişmez tablo:
/// her sure için okuma ve ezber bilgisi, rozet ve erişilebilir ad metinleri.
/// </summary>
public static class TakipTablosu
{
    /// <summary>
    /// 114 surenin her biri için bir satır, sure sırasıyla.
    /// </summary>
    public static IReadOnlyList<TakipSatiri> Olustur(
        TakipVerisi veri,
        Func<int, int> sureAyetSayisi,
        Func<int, int> ezberAyetSayisi)
    {
        // Always produces exactly 114 rows, numbered 1 to 114, including chapters with no data.
        var satirlar = new List<TakipSatiri>(SureGezinme.SureSayisi);
        for (var s = 1; s <= SureGezinme.SureSayisi; s++)
        {
            // A missing record gives a count of 0 and null dates. Only the first record for a
            // chapter is used.
            var okuma = veri.Okumalar.FirstOrDefault(x => x.SureNo == s);
            var ezber = veri.Ezberler.FirstOrDefault(x => x.SureNo == s);
            satirlar.Add(new TakipSatiri(
                SureNo: s,
                AyetSayisi: sureAyetSayisi(s),
                OkumaSayisi: okuma?.Sayi ?? 0,
                SonOkuma: okuma?.SonOkuma,
                EzberAyetSayisi: ezberAyetSayisi(s),
                EzberBaslangic: ezber?.Baslangic,
                EzberTekrar: ezber?.TekrarSayisi ?? 0,
                EzberSonTekrar: ezber?.SonTekrar));
        }
        return satirlar;
    }

    /// <summary>
    /// "En çok okunan sureler" görünümü — okuma sayısına göre azalan,
    /// eşitlikte sure numarasına göre artan.
    /// </summary>
    public static IReadOnlyList<TakipSatiri> EnCokOkunana(IEnumerable<TakipSatiri> satirlar) =>
        satirlar.OrderByDescending(x => x.OkumaSayisi).ThenBy(x => x.SureNo).ToList();

    /// <summary>Satırdaki rozet metni: "3× · ezber 5/7". Sıfır olan parça gösterilmez.</summary>
    public static string RozetMetni(int okumaSayisi, int ezberAyet, int ayetSayisi)
    {
        // E.g. (3, 5, 7) gives "3× · ezber 5/7", and (0, 0, 7) gives an empty string.
        var parcalar = new List<string>(2);
        if (okumaSayisi > 0) parcalar.Add($"{okumaSayisi}×");
        if (ezberAyet > 0) parcalar.Add($"ezber {ezberAyet}/{ayetSayisi}");
        return string.Join(" · ", parcalar);
    }

    /// <summary>Erişilebilir uzun ad — ekran okuyucu için düz metin.</summary>
    public static string ErisilebilirAd(string sureAdi, int okumaSayisi, int ezberAyet, int ayetSayisi)
    {
        // The name always comes first, e.g. ("X", 2, 0, 7) gives "X, 2 kez okundu".
        var parcalar = new List<string> { sureAdi };
        if (okumaSayisi > 0) parcalar.Add($"{okumaSayisi} kez okundu");
        if (ezberAyet > 0) parcalar.Add($"ezber {ezberAyet}/{ayetSayisi}");
        return string.Join(", ", parcalar);
    }
}
