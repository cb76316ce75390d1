/*
 * Learns a counting tempo from the times of taps, for use as OtomatikSayac.AralikMs. Dokunus
 * records each tap in a sliding window of at most ten. The window is cleared after a pause that is
 * too long or a time that does not increase. OneriMs turns the intervals between taps into a
 * rounded median, and returns nothing when there are too few taps or they are too uneven.
 */
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Dokunuşlardan ritim öğrenici. Saat dokunuş anıyla verilir
/// (<see cref="IClock.UtcNow"/>). Önerilen değer daima
/// <see cref="OtomatikSayac.AralikEnAzMs"/>–<see cref="OtomatikSayac.AralikEnCokMs"/>
/// aralığındadır.
/// </summary>
public sealed class TempoOgrenici
{
    /// <summary>En az kaç dokunuş birikince öneri hesaplanır.</summary>
    public const int EnAzDokunus = 5;
    /// <summary>Pencere tavanı (en eski düşer).</summary>
    public const int EnCokDokunus = 10;
    /// <summary>En uzun/en kısa aralık oranı bunu geçerse dağılma yüksek sayılır
    /// ⇒ öneri yok.</summary>
    public const double DagilmaOrani = 2.0;
    /// <summary>Öncekiyle arası bu süreyi aşan dokunuş yeni bir ölçüm başlatır.</summary>
    public static readonly TimeSpan MolaEsigi = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The times are always strictly increasing, because a tap that is not later than the previous
    /// one clears the window.
    /// </summary>
    private readonly List<DateTimeOffset> _dokunuslar = [];

    public int DokunusSayisi => _dokunuslar.Count;

    /// <summary>Bir dokunuş: saat okunur (<see cref="IClock.UtcNow"/>), pencerelenir.</summary>
    public void Dokunus(IClock saat) => Dokunus(saat.UtcNow);

    /// <summary>Verilen anda bir dokunuş. Öncekiyle arası <see cref="MolaEsigi"/>'ni
    /// aşarsa ya da pozitif değilse pencere SIFIRLANIR, sonra dokunuş eklenir.</summary>
    public void Dokunus(DateTimeOffset an)
    {
        if (_dokunuslar.Count > 0)
        {
            var aralik = an - _dokunuslar[^1];
            // A zero or negative gap, such as a repeated time or a clock that went backwards, also
            // starts a new measurement.
            if (aralik > MolaEsigi || aralik <= TimeSpan.Zero)
            {
                _dokunuslar.Clear();
            }
        }
        _dokunuslar.Add(an);
        if (_dokunuslar.Count > EnCokDokunus)
        {
            // Dropping the oldest tap keeps ten taps, which gives nine intervals.
            _dokunuslar.RemoveAt(0);
        }
    }

    /// <summary>Pencereyi sıfırlar (ör. yeni ölçüm).</summary>
    public void Sifirla() => _dokunuslar.Clear();

    /// <summary>Medyan aralık ⇒ 10 ms'e yuvarla ⇒ [300, 5000] sıkıştır. Öneri
    /// YOK: <see cref="EnAzDokunus"/>'tan az dokunuş ya da en uzun/en kısa oranı
    /// <see cref="DagilmaOrani"/>'nı aşan pencere.</summary>
    public int? OneriMs()
    {
        if (_dokunuslar.Count < EnAzDokunus)
        {
            return null;
        }
        // n taps give n − 1 intervals, so the minimum of five taps gives four.
        var aralik = new List<double>(_dokunuslar.Count - 1);
        for (var i = 1; i < _dokunuslar.Count; i++)
        {
            aralik.Add((_dokunuslar[i] - _dokunuslar[i - 1]).TotalMilliseconds);
        }
        aralik.Sort();
        // After sorting, the shortest interval is first and the longest last; for example, 400,
        // 450, 500, 820 gives null because 820 > 800.
        if (aralik[^1] > aralik[0] * DagilmaOrani)
        {
            return null;
        }
        var n = aralik.Count;
        // Example: 420, 430, 445, 460 gives a median of (430 + 445) / 2 = 437.5, and 43.75 rounds
        // to 44, so the result is 440 ms.
        var medyan = n % 2 == 1 ? aralik[n / 2] : (aralik[n / 2 - 1] + aralik[n / 2]) / 2.0;
        var sayi = (int)(Math.Round(medyan / 10.0) * 10.0);
        // Very fast taps are clamped; for example, a median of 150 ms gives 300.
        return Math.Clamp(sayi, OtomatikSayac.AralikEnAzMs, OtomatikSayac.AralikEnCokMs);
    }
}
