/*
 * Builds the day's Quran-reading reminder notifications from the setting, goal and progress held
 * by KuranIlerlemeServisi. TetikleriHesapla turns each item from VirdHatirlatmaPlani into a
 * PlanliBildirim with a position-based id.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

/// <summary>
/// Günlük vird hatırlatmalarının planı. Kalıcı ilerleme her değiştiğinde
/// <see cref="PlanlaAsync"/> çağrılır. <see cref="TetikleriHesapla"/> saf
/// sonuç üretir.
/// </summary>
public sealed class VirdHatirlatmaServisi
{
    /// <summary>Zamanlanmış bildirimlerin kanalı.</summary>
    public const string KanalId = "vird_hatirlatma";

    /// <summary>
    /// Planlı bildirim kimliklerinin ilki.
    /// </summary>
    public const int IlkKimlik = 101;

    private readonly IClock _clock;

    private readonly KuranIlerlemeServisi _ilerleme;

    private readonly SemaphoreSlim _kilit = new(1, 1);

    public VirdHatirlatmaServisi(KuranIlerlemeServisi ilerleme, IClock clock)
    {
        _ilerleme = ilerleme;
        _clock = clock;

        // Every progress change triggers PlanlaAsync, and the returned task is discarded.
        _ilerleme.Degisti += () => _ = PlanlaAsync();
    }

    /// <summary>
    /// Hatırlatma açık, hedef ve ilerleme varsa günün tetiklerini üretir.
    /// <c>oAn</c> saatin zaman dilimine çevrilir.
    /// </summary>
    public IReadOnlyList<PlanliBildirim> TetikleriHesapla(DateTimeOffset oAn)
    {
        VirdHatirlatmaAyari ayar = _ilerleme.HatirlatmaAyari;
        VirdHedefi? hedef = _ilerleme.Hedef;
        VirdIlerlemesi? ilerleme = _ilerleme.Ilerleme();
        if (!ayar.Acik || hedef is null || ilerleme is null)
        {
            return [];
        }

        // The instant is converted to the clock's zone and its offset is dropped, so the planner
        // receives local wall-clock time alongside ayar.Saat.
        DateTime yerel = TimeZoneInfo.ConvertTime(oAn, _clock.TimeZone).DateTime;
        // Ids are IlkKimlik plus the item's index, so the first three items get 101, 102 and 103
        // on every run. Each planned local time is mapped back to an instant in the same zone.
        return VirdHatirlatmaPlani
            .Planla(yerel, ayar.Saat, hedef, ilerleme.Value)
            .Select((p, i) => new PlanliBildirim(
                IlkKimlik + i,
                HatirlaticiPlanlayici.YerelAn(p.Zaman, _clock.TimeZone),
                "Günlük vird",
                p.Metin))
            .ToArray();
    }

    public async Task PlanlaAsync() => await Task.CompletedTask;
}
