/*
 * Tracks the audio player's lifecycle apart from any UI. Callers report load start, playback
 * start, pause, resume, stop, errors and the end of a verse or surah. Each transition checks the
 * current Durum and Kip before changing them. A transition that doesn't apply returns false or an
 * invalid result instead of throwing, so late or repeated player events are ignored. Static
 * helpers map a playback position to a verse index and decide which verses just finished.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>Sure bitişinin sonucu: geçerli mi, uyku zamanlayıcısı tamamlandı mı.</summary>
public readonly record struct SureSonuSonucu(bool Gecerli, bool UykuTamamlandi);

/// <summary>
/// Oynatıcının durum makinesi (yükleme/çalma/duraklat/bitir) — arayüzden
/// ayrık. Bitti durumuna yalnız sure bitişiyle geçilir.
/// </summary>
public sealed class OynaticiDurumMakinesi
{
    public OynaticiDurumu Durum { get; private set; } = OynaticiDurumu.Durgun;

    public OynaticiKipi Kip { get; private set; } = OynaticiKipi.Yok;

    /// <summary>Yayındaki ses kaynak akışı vardır (Yukleniyor/Caliyor/Duraklatildi).</summary>
    public bool Etkin => Durum is OynaticiDurumu.Yukleniyor
        or OynaticiDurumu.Caliyor
        or OynaticiDurumu.Duraklatildi;

    /// <summary>Kaynak akış açılırken çağrılır.</summary>
    public void YuklemeBasladi(OynaticiKipi kip)
    {
        if (kip == OynaticiKipi.Yok)
        {
            throw new ArgumentOutOfRangeException(nameof(kip), "Yükleme için bir kip gerekir.");
        }

        // This is accepted from any state, so opening a new stream while one is playing restarts
        // loading with the new Kip.
        Kip = kip;
        Durum = OynaticiDurumu.Yukleniyor;
    }

    /// <returns>Yalnız Yukleniyor'dayken terfi eder; aksi halde etkisiz.</returns>
    public bool CalmaBasladi()
    {
        // Ignores a playing signal that arrives after Durdur or Hata, and leaves Durgun untouched.
        if (Durum != OynaticiDurumu.Yukleniyor)
        {
            return false;
        }

        Durum = OynaticiDurumu.Caliyor;
        return true;
    }

    public bool Duraklat()
    {
        if (Durum != OynaticiDurumu.Caliyor)
        {
            return false;
        }

        Durum = OynaticiDurumu.Duraklatildi;
        return true;
    }

    public bool Devam()
    {
        if (Durum != OynaticiDurumu.Duraklatildi)
        {
            return false;
        }

        Durum = OynaticiDurumu.Caliyor;
        return true;
    }

    /// <summary>Kullanıcı durdur — Bitti değil.</summary>
    public void Durdur()
    {
        Durum = OynaticiDurumu.Durgun;
        Kip = OynaticiKipi.Yok;
    }

    public void Hata() => Durdur();

    /// <summary>Tekil ayet kipinde çalma bitti; oynatıcı durur.</summary>
    public bool TekAyetBitti()
    {
        // Ends in Durgun, not Bitti. Outside TekAyet mode, or when the player is already idle,
        // nothing changes.
        if (Kip != OynaticiKipi.TekAyet || !Etkin)
        {
            return false;
        }

        Durdur();
        return true;
    }

    /// <summary>Sure tamamen dinlendi; uyku zamanlayıcısına bildirilir.</summary>
    public SureSonuSonucu SureBitti(UykuZamanlayici uyku)
    {
        ArgumentNullException.ThrowIfNull(uyku);
        // After the first success the state is Bitti and Kip is Yok. A repeated call therefore
        // returns (false, false) and doesn't notify the sleep timer again.
        if (Kip != OynaticiKipi.Sure || !Etkin)
        {
            return new SureSonuSonucu(false, false);
        }

        // The sleep timer is told before the state changes, and its answer is returned as
        // UykuTamamlandi.
        var uykuTamamlandi = uyku.SureBittiBildir();
        Durum = OynaticiDurumu.Bitti;
        Kip = OynaticiKipi.Yok;
        return new SureSonuSonucu(true, uykuTamamlandi);
    }

    /// <summary>Tekrar açık, kip Sure ve uyku sure sonuna kurulu değilse döngü açıktır.</summary>
    public static bool DonguAcikMi(bool tekrar, UykuKipi uyku, OynaticiKipi kip) =>
        tekrar
        && kip == OynaticiKipi.Sure
        && uyku != UykuKipi.SureSonu;

    /// <summary>Konumdaki ayetin indeksi: başlangıcı konumu geçmeyen son indeks (0-tabanlı);
    /// liste boşsa -1.</summary>
    public static int AyetIndeksi(IReadOnlyList<double> ayetBaslangic, double konumSn)
    {
        ArgumentNullException.ThrowIfNull(ayetBaslangic);
        if (ayetBaslangic.Count == 0)
        {
            return -1;
        }

        var i = 0;
        // The loop stops at the first start past the position. For starts [0, 5.2, 9.8] at 7 s,
        // the result is index 1.
        for (var k = 0; k < ayetBaslangic.Count && ayetBaslangic[k] <= konumSn; k++)
        {
            i = k;
        }

        return i;
    }

    /// <summary>Önceki → yeni ayet geçişinde biten ayet aralığı: en fazla iki ileri adımda
    /// (önceki, yeni−1); son ayetten geriye dönüşte (önceki, önceki); aksi halde null.</summary>
    public static (int, int)? BitenAyetler(int onceki, int yeni, int ayetSayisi)
    {
        if (onceki < 0 || yeni < 0 || onceki >= ayetSayisi || yeni >= ayetSayisi)
        {
            return null;
        }

        // A forward step of one or two reports the finished verses: 3→4 gives (3, 3) and 3→5 gives
        // (3, 4). A larger jump or no change gives null. Going back from the last verse, such as
        // 6→0 with seven verses, reports only (6, 6).
        if (yeni > onceki && yeni - onceki <= 2)
        {
            return (onceki, yeni - 1);
        }

        if (yeni < onceki && onceki == ayetSayisi - 1)
        {
            return (onceki, onceki);
        }

        return null;
    }
}
