/*
 * Supplies the home card's verse of the day from the offline Quran database. HazirlaAsync has to
 * run first: it caches one content model, which RastgeleAyet then returns. The hadith and prayer
 * methods always return null.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;

namespace HusuVakti.App.Services;

/// <summary>
/// Açılış kartındaki günün ayetini çevrimdışı Kuran veritabanından sağlar; hadis ve dua içeriği sağlamaz.
/// </summary>
public sealed class KuranIcerikSaglayici : IIcerikSaglayici
{
    private readonly KuranSaglayiciFabrikasi _fabrika;
    private readonly IClock _saat;
    /// <summary>
    /// Volatile so that a value written by HazirlaAsync on one thread is seen by readers on
    /// another.
    /// </summary>
    private volatile IcerikModeli? _gununAyeti;

    public KuranIcerikSaglayici(KuranSaglayiciFabrikasi fabrika, IClock saat)
    {
        _fabrika = fabrika;
        _saat = saat;
    }

    public async Task HazirlaAsync()
    {
        try
        {
            var saglayici = await _fabrika.GetAsync();
            AyetGorunumu? gunun = await saglayici.GununAyetiAsync(_saat);
            // A missing verse clears the cache to null, while an exception leaves the earlier
            // value in place; the reference takes the form "2:255".
            _gununAyeti = gunun is null
                ? null
                : new IcerikModeli(IcerikTuru.Ayet, gunun.Arapca, gunun.Okunus, gunun.Meal,
                    $"{gunun.SureNo}:{gunun.AyetNo}", Tema: "");
        }
        catch (Exception)
        {
            // Ayet alınamazsa önceki içerik korunur.
        }
    }

    /// <summary>
    /// Despite the name, this returns the same cached verse on every call until HazirlaAsync runs
    /// again, and null before it first succeeds.
    /// </summary>
    public IcerikModeli? RastgeleAyet() => _gununAyeti;
    public IcerikModeli? RastgeleHadis() => null;
    public IcerikModeli? RastgeleDua() => null;
}
