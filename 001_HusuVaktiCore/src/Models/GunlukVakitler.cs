/*
 * Holds one day's six times and maps each VakitTuru to its time, which is then used to find the
 * next upcoming time.
 */
namespace HusuVakti.Core.Models;

/// <summary>
/// Bir günün vakit saatleri (yalnızca takvim hesabı).
/// </summary>
public record GunlukVakitler(
    DateOnly Tarih,
    TimeOnly Imsak,
    TimeOnly Gunes,
    TimeOnly Ogle,
    TimeOnly Ikindi,
    TimeOnly Aksam,
    TimeOnly Yatsi)
{
    /// <summary>
    /// Verilen tür için saat — adlandırılmış erişim yerine tip-güvenli; çağrı UI
    /// tarafında geri dönen <see cref="TimeOnly"/> ile formatlanır.
    /// </summary>
    public TimeOnly Saat(VakitTuru tur) => tur switch
    {
        VakitTuru.Imsak => Imsak,
        VakitTuru.Gunes => Gunes,
        VakitTuru.Ogle => Ogle,
        VakitTuru.Ikindi => Ikindi,
        VakitTuru.Aksam => Aksam,
        VakitTuru.Yatsi => Yatsi,
        _ => throw new ArgumentOutOfRangeException(nameof(tur), tur, "Bilinmeyen vakit türü.")
    };

    /// <summary>
    /// Belirli bir saatten sonraki ilk vakti döndürür; günün kalanı
    /// yoksa null.
    /// </summary>
    public VakitTuru? SiradakiVakit(TimeOnly an)
    {
        // Visits VakitTuru values in ascending numeric order and returns the first whose time is
        // strictly later than an, so a time equal to an is not the next one.
        foreach (VakitTuru tur in Enum.GetValues<VakitTuru>())
        {
            if (Saat(tur) > an)
            {
                return tur;
            }
        }

        // Reached once an is at or after every one of the day's times.
        return null;
    }
}
