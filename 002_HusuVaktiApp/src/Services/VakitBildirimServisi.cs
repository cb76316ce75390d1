/*
 * Holds the prayer-time notification switch in Preferences, off by default, and turns a day's
 * prayer times into planned triggers only while the switch is on.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Hatirlama;
using HusuVakti.Core.Models;

namespace HusuVakti.App.Services;

/// <summary>Vakit alarmlarının uygulama içi zamanlayıcısı.</summary>
public sealed class VakitBildirimServisi
{
    private const string AyarAnahtari = "bildirim.acik";

    public const string KanalId = "vakit_bildirimleri";

    public bool Acik
    {
        get => Preferences.Default.Get(AyarAnahtari, false);
        set => Preferences.Default.Set(AyarAnahtari, value);
    }

    public async Task<bool> IzinIsteAsync()
        => await Task.FromResult(true);

    public IReadOnlyList<PlanliBildirim> TetikleriHesapla(GunlukVakitler bugun, TimeZoneInfo dilim)
        => Acik ? VakitBildirimPlani.Tetikler(bugun, dilim) : Array.Empty<PlanliBildirim>();

    /// <summary>Hiçbir şey planlamaz.</summary>
    public async Task VakitleriPlanlaAsync(GunlukVakitler bugun, TimeZoneInfo dilim, IClock clock)
    {
        await Task.CompletedTask;
    }
}
