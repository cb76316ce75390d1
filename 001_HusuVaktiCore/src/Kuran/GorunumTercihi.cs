/*
 * Holds three on/off flags for the Arabic, transliteration and translation layers, all starting
 * on. They change only through DegistirAcKapa, which counts the open layers before writing through
 * Ata, so the last open layer cannot be turned off.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>Ayet gösterimindeki Arapça / okunuş / mealin ayrı ayrı açık-kapalı ayarı; en az biri her zaman açık kalsın diye tek bir yerde garanti edilir.</summary>
public sealed class GorunumTercihi
{
    public bool Arapca { get; private set; } = true;
    public bool Okunus { get; private set; } = true;
    public bool Meal { get; private set; } = true;

    /// <summary>
    /// Values outside the three named layers count as closed.
    /// </summary>
    public bool Acik(GorunumParcasi parca) => parca switch
    {
        GorunumParcasi.Arapca => Arapca,
        GorunumParcasi.Okunus => Okunus,
        GorunumParcasi.Meal => Meal,
        _ => false,
    };

    /// <summary>
    /// Counts the open layers; the toggle guard keeps this between 1 and 3.
    /// </summary>
    public int AcikSayisi => (Arapca ? 1 : 0) + (Okunus ? 1 : 0) + (Meal ? 1 : 0);

    /// <summary>Bir parçayı açıp kapatır; son açık parça kapatılmak istenirse hiçbir şeye dokunulmaz ve <c>false</c> döner.</summary>
    public bool DegistirAcKapa(GorunumParcasi parca)
    {
        var aciktiBaslangicta = Acik(parca);
        if (aciktiBaslangicta && AcikSayisi == 1) return false; // son açık olandı, kapatılamaz
        Ata(parca, !aciktiBaslangicta);
        return true;
    }

    private void Ata(GorunumParcasi parca, bool deger)
    {
        switch (parca)
        {
            case GorunumParcasi.Arapca: Arapca = deger; break;
            case GorunumParcasi.Okunus: Okunus = deger; break;
            case GorunumParcasi.Meal: Meal = deger; break;
        }
    }
}
