/*
 * Builds the next-prayer summary from the locally stored notification data and the current UTC
 * time, with no network call. It returns null when no stored data exists.
 */
using HusuVakti.Core.Vakitler;

namespace HusuVakti.App.Services;

// Shell kaydırıcı başlığının sıradaki vakit özeti — kalıcı bildirim verisinden, ağa çıkmadan türetilir.
public static class SiradakiVakitOzeti
{
    public sealed record Ozet(string Ad, string Saat, string Kalan, string Konum);

    public static Ozet? Olustur()
    {
        var veri = KaliciBildirimVerisi.Oku();
        if (veri is null) return null;
        // The stored data is converted to a record and computed against UtcNow, so the remaining
        // time depends on the moment of the call.
        SiradakiVakitSonucu sonuc = SiradakiVakitHesabi.Hesapla(
            KaliciBildirimVerisi.KayitaCevir(veri), DateTimeOffset.UtcNow);
        return new Ozet(sonuc.Ad, sonuc.Saat, sonuc.Kalan, sonuc.Konum);
    }
}
