/*
 * Turns one day's six prayer times into planned notifications, one at each time, with fixed ids
 * 1 to 6 (before the vird block at 101, the reminder blocks at 201 and the greetings at 301).
 */
using System.Globalization;
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;

namespace HusuVakti.Core.Hatirlama;

public static class VakitBildirimPlani
{
    public const int IlkKimlik = 1;

    public static int Kimlik(VakitTuru tur) => IlkKimlik + (int)tur;

    /// <summary>Günün her vakti için, o vaktin yerel anında bir bildirim.</summary>
    public static IReadOnlyList<PlanliBildirim> Tetikler(GunlukVakitler gun, TimeZoneInfo dilim) =>
        Enum.GetValues<VakitTuru>()
            .Select(tur => new PlanliBildirim(
                Kimlik(tur),
                HatirlaticiPlanlayici.YerelAn(gun.Tarih.ToDateTime(gun.Saat(tur)), dilim),
                $"{VakitMetinleri.TurkceAd(tur)} vakti",
                $"{VakitMetinleri.TurkceAd(tur)} vakti girdi ({gun.Saat(tur).ToString("HH:mm", CultureInfo.InvariantCulture)})."))
            .ToArray();
}
