/*
 * Parses husuvakti links into shortcut targets. Coz and Ayristir both start with UriVeRota, which
 * checks the string and scheme and takes the route from the host, or from the path when the host
 * is empty. Coz answers the three fixed routes itself and passes everything else to Ayristir,
 * which accepts only the kuran route and reads surah, verse and page from the query. A devam=1
 * flag with no surah or page then turns the Quran target into continue-reading.
 */
using System;
using System.Globalization;
using System.Linq;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Core.Ui;

/// <summary>
/// Masaüstü ikonlarında ve tarayıcı/Android/iOS bağlantılarında ortak
/// <c>husuvakti://</c> sözleşmesini çözer. Mushaf yolu değil, uygulamanın
/// Kabuk gezinti rotası üretilir. Bilinmeyen veya bozuk bağlantı <c>null</c> döner.
/// </summary>
public static class UygulamaBaglantisi
{
    public const string Sema = "husuvakti";
    public const int EnAzSure = 1;
    public const int EnCokSure = SureGezinme.SureSayisi;
    public const int EnCokSayfa = SayfaGezinme.SayfaSayisi;
    public const string RotaGununAyeti = "gunun-ayeti";
    public const string RotaVakitler = "vakitler";
    public const string RotaZikirmatik = "zikirmatik";

    public static KisayolHedefi? Coz(string? baglanti)
    {
        if (!UriVeRota(baglanti, out var uri, out var rota))
            return null;

        if (string.Equals(rota, RotaGununAyeti, StringComparison.OrdinalIgnoreCase))
            return YolYok(uri) ? new(KisayolTuru.GununAyeti, null) : null;
        if (string.Equals(rota, RotaVakitler, StringComparison.OrdinalIgnoreCase))
            return YolYok(uri) ? new(KisayolTuru.Vakitler, null) : null;
        if (string.Equals(rota, RotaZikirmatik, StringComparison.OrdinalIgnoreCase))
            return YolYok(uri) ? new(KisayolTuru.Zikirmatik, null) : null;

        // Ayristir parses the string again and returns null for any route other than kuran, so
        // unknown routes end here.
        var hedef = Ayristir(baglanti);
        if (hedef is null) return null;
        var bayraklar = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        // devam=1 must match a whole query item, so devam=10 does not count, and an explicit surah
        // or page wins over the flag.
        return bayraklar.Any(c => string.Equals(c, "devam=1", StringComparison.OrdinalIgnoreCase))
            && hedef.Sure is null && hedef.Sayfa is null
            ? new KisayolHedefi(KisayolTuru.KuranaDevam, null)
            : new KisayolHedefi(KisayolTuru.Kuran, hedef);
    }

    private static bool YolYok(Uri uri) =>
        string.IsNullOrEmpty(uri.Host) || uri.AbsolutePath is "" or "/";

    /// <summary>Geçerli şema + rota; sorgu çağıranın ayrıştırmasıdır.</summary>
    private static bool UriVeRota(string? baglanti, out Uri uri, out string rota)
    {
        uri = null!;
        rota = "";
        // Blank strings and links longer than 512 characters are rejected before any Uri parsing.
        if (string.IsNullOrWhiteSpace(baglanti) || baglanti.Length > 512) return false;
        if (!Uri.TryCreate(baglanti.Trim(), UriKind.Absolute, out var u)) return false;
        if (!string.Equals(u.Scheme, Sema, StringComparison.OrdinalIgnoreCase)) return false;
        uri = u;
        rota = string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/') : u.Host;
        return true;
    }

    public static KuranBaglantiHedefi? Ayristir(string? baglanti)
    {
        if (!UriVeRota(baglanti, out var uri, out var rota))
            return null;
        if (!string.Equals(rota, KuranBaglantiHedefi.Rota, StringComparison.OrdinalIgnoreCase))
            return null;

        // "husuvakti://kuran/vaka"
        if (!string.IsNullOrEmpty(uri.Host) && uri.AbsolutePath is not ("" or "/"))
            return null;

        int? sure = null, ayet = null, sayfa = null;
        var sorgu = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var parca in sorgu)
        {
            var ayrac = parca.IndexOf('=');
            // Items without '=' or with an empty key are skipped, and a later valid value for the
            // same key overwrites an earlier one.
            if (ayrac <= 0) continue;
            var anahtar = parca[..ayrac].ToLowerInvariant();
            // NumberStyles.None accepts digits only, so signs, spaces and values past int range
            // fail and the item is ignored.
            if (!TamSayi(parca[(ayrac + 1)..], out var deger)) continue;
            switch (anahtar)
            {
                case "sure": if (deger >= EnAzSure && deger <= EnCokSure) sure = deger; break;
                case "ayet": if (deger >= 1) ayet = deger; break;
                // sayfa bilinen en büyük Mushaf sınırıyla sınırlanır.
                case "sayfa": if (deger >= 1 && deger <= EnCokSayfa) sayfa = deger; break;
            }
        }

        // Sûre olmadan âyet anlamsızdır; sayfa talebi ayrıca korunur.
        if (sure is null) ayet = null;
        // For sure=200&ayet=3 the surah is out of range, so the verse is cleared too and all three
        // fields are null.
        return new KuranBaglantiHedefi(sure, ayet, sayfa);
    }

    private static bool TamSayi(string metin, out int deger) =>
        int.TryParse(metin, NumberStyles.None, CultureInfo.InvariantCulture, out deger);
}
