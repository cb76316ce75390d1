/*
 * Declares the per-verse download contract and the small state enums used by Quran reading, audio
 * playback and downloads. These include scroll direction, MP3 repair outcome, connection type,
 * view parts, download state, reader view, player state and mode, sleep-timer mode, daily reading
 * unit and swipe direction.
 */
using System.Threading;
using System.Threading.Tasks;

namespace HusuVakti.Core.Kuran;

public interface IAyetIndirici
{
    Task IndirAsync(int sureNo, int ayetNo, CancellationToken ct);
}

public enum KaydirmaYonu
{
    Mushaf,
    Ters,
}

public enum Mp3YamaSonucu
{
    ZatenTamam,
    Yamalandi,
    OnEkEklendi,
    Gecersiz,
}

public enum BaglantiTuru
{
    Bilinmiyor,
    Yok,
    Wifi,
    Hucresel,
}

public enum GorunumParcasi
{
    Arapca,
    Okunus,
    Meal,
}

/// <summary>
/// Besides success and cancellation, a download can end because of the connection or after reaching
/// an error threshold.
/// </summary>
public enum IndirmeDurumu
{
    Tamam,
    Iptal,
    BaglantiEngeli,
    HataEsigi,
}

/// <summary>
/// Okuyucu sekmesinin aktif görünümü.
/// </summary>
public enum OkuyucuGorunumu
{
    Ayet,
    Sayfa,
}

public enum OynaticiDurumu
{
    Durgun,
    Yukleniyor,
    Caliyor,
    Duraklatildi,
    Bitti,
}

public enum OynaticiKipi
{
    /// <summary>Hiç ses yok.</summary>
    Yok,
    /// <summary>Sureyi okuyan ses dinletme kipi.</summary>
    Sure,
    TekAyet,
}

public enum UykuKipi
{
    Kapali,
    Sure,
    SureSonu,
}

public enum VirdTuru
{
    Sayfa,
    Ayet,
    Cuz,
}

public enum YatayHareket
{
    Sol,
    Sag,
}
