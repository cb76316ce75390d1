/*
 * Drives hands-free counting from elapsed time that the caller reports, with no clock or timer of
 * its own. Baslat, Duraklat, Devam and Durdur move it between the states Durdu, Calisiyor and
 * Duraklatildi. Ilerle turns the accumulated time into whole intervals and calls Arttir on the
 * given ZikirSayaci once for each interval. Sayildi is raised for each count that is accepted, and
 * DurumDegisti for each change of state. It stops when a count is rejected, or when the target is
 * reached and HedefteOtomatikDur is set.
 */
using System;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Otomatik/parmaksız zikir sürücüsü. Saat yoktur: çağıran geçen süreyi
/// <see cref="Ilerle"/>'ye verir. Her <see cref="AralikMs"/> için bir kez
/// <see cref="ZikirSayaci.Arttir"/> çağrılır ve <see cref="Sayildi"/> yayınlanır.
/// </summary>
public sealed class OtomatikSayac
{
    /// <summary>Aralık alt sınırı (ms).</summary>
    public const int AralikEnAzMs = 300;
    /// <summary>Aralık üst sınırı (ms).</summary>
    public const int AralikEnCokMs = 5000;
    /// <summary>Tek <see cref="Ilerle"/> çağrısının işleyebileceği EN ÇOK süre.
    /// Uyku/donma sonrası birikmiş sayım fırtınasını önler.</summary>
    public static readonly TimeSpan MaksIlerleme = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Holds the time left over below one interval between Ilerle calls; it is kept across a pause
    /// and cleared on start and stop.
    /// </summary>
    private TimeSpan _birikim;
    private int _aralikMs;

    /// <param name="sayac">Otomatik sayımlar bunun üzerinden geçer.</param>
    public OtomatikSayac(ZikirSayaci sayac, int aralikMs = 1000)
    {
        Sayac = sayac ?? throw new ArgumentNullException(nameof(sayac));
        // The value goes through the property setter, so the constructor rejects an out-of-range
        // interval.
        AralikMs = aralikMs;
    }

    /// <summary>Sayılan zikrin sayacı.</summary>
    public ZikirSayaci Sayac { get; }

    /// <summary>Sürücünün durumu.</summary>
    public OtomatikSayacDurumu Durum { get; private set; }

    /// <summary>Aralık — <see cref="AralikEnAzMs"/>–<see cref="AralikEnCokMs"/>
    /// dışı ⇒ <see cref="ArgumentOutOfRangeException"/>.</summary>
    public int AralikMs
    {
        get => _aralikMs;
        set
        {
            if (value < AralikEnAzMs || value > AralikEnCokMs)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value), $"Aralık {AralikEnAzMs}-{AralikEnCokMs} ms olmalı.");
            }
            _aralikMs = value;
        }
    }

    /// <summary>Hedefe ulaşılınca otomatik olarak durulsun mu.</summary>
    public bool HedefteOtomatikDur { get; set; } = true;

    /// <summary>Otomatik sayım işlendi.</summary>
    public event EventHandler<ZikirSayimSonucu>? Sayildi;

    /// <summary>Durum değişti.</summary>
    public event EventHandler? DurumDegisti;

    /// <summary>Başlat: <b>Durdu→Calisiyor</b>, birikim sıfırlanır. Aksi hâlde <c>false</c>.</summary>
    public bool Baslat()
    {
        if (Durum != OtomatikSayacDurumu.Durdu)
        {
            return false;
        }
        // Clearing the leftover time means a fresh start never counts immediately from earlier
        // time.
        _birikim = TimeSpan.Zero;
        DurumAyarla(OtomatikSayacDurumu.Calisiyor);
        return true;
    }

    /// <summary><b>Calisiyor→Duraklatildi</b>; her şey kalır. Aksi hâlde <c>false</c>.</summary>
    public bool Duraklat()
    {
        if (Durum != OtomatikSayacDurumu.Calisiyor)
        {
            return false;
        }
        // _birikim is kept, so with a 1000 ms interval, 600 ms before the pause plus 400 ms after
        // Devam gives one count.
        DurumAyarla(OtomatikSayacDurumu.Duraklatildi);
        return true;
    }

    /// <summary><b>Duraklatildi→Calisiyor</b>; sayım kaldığı yerden. Aksi hâlde <c>false</c>.</summary>
    public bool Devam()
    {
        if (Durum != OtomatikSayacDurumu.Duraklatildi)
        {
            return false;
        }
        DurumAyarla(OtomatikSayacDurumu.Calisiyor);
        return true;
    }

    /// <summary>Durdur: <b>→Durdu</b>, birikim sıfırlanır; sayım sayacında kalır.
    /// Zaten Durdu'da <c>false</c> (olay yok).</summary>
    public bool Durdur()
    {
        if (Durum == OtomatikSayacDurumu.Durdu)
        {
            return false;
        }
        _birikim = TimeSpan.Zero;
        DurumAyarla(OtomatikSayacDurumu.Durdu);
        return true;
    }

    /// <summary>Süre geçti: birikimdeki her tam <see cref="AralikMs"/> için bir kez
    /// <see cref="ZikirSayaci.Arttir"/>; <see cref="Sayildi"/> her sayımda. Hedefe
    /// ulaşılınca ve <see cref="HedefteOtomatikDur"/> açıksa durur.</summary>
    /// <remarks>
    /// Bir sayım reddedilirse sürücü durur. Güvence: üst süre tavanı
    /// (<see cref="MaksIlerleme"/>).
    /// </remarks>
    public int Ilerle(TimeSpan gecen)
    {
        // Calls made while paused or stopped, or with zero or negative time, change nothing and
        // return 0.
        if (Durum != OtomatikSayacDurumu.Calisiyor || gecen <= TimeSpan.Zero)
        {
            return 0;
        }
        if (gecen > MaksIlerleme)
        {
            // Example: two minutes reported after sleep with a 1000 ms interval gives at most 30
            // counts.
            gecen = MaksIlerleme;
        }
        _birikim += gecen;
        // The interval is read once per call, so a change to AralikMs made in an event handler
        // takes effect on the next call.
        var aralik = TimeSpan.FromMilliseconds(_aralikMs);
        var sayim = 0;
        // Durum her iterasyonda: bir işleyici sayımdan sonra Durdur/Duraklat çağırırsa döngü durur.
        while (_birikim >= aralik && Durum == OtomatikSayacDurumu.Calisiyor)
        {
            // Subtracting before counting carries the remainder forward; for example, 2500 ms at
            // 1000 ms gives two counts and keeps 500 ms.
            _birikim -= aralik;
            var sonuc = Sayac.Arttir();
            if (!sonuc.Artti)
            {
                // Reddedildi (kural/kapı) ⇒ dur.
                Durdur();
                break;
            }
            sayim++;
            Sayildi?.Invoke(this, sonuc);
            if (sonuc.HedefeUlasildi && HedefteOtomatikDur)
            {
                // The loop condition sees the new Durdu state, so no further intervals are
                // processed in this call.
                Durdur();
            }
        }
        // Only counts that were accepted are returned, which matches the number of Sayildi events
        // raised.
        return sayim;
    }

    private void DurumAyarla(OtomatikSayacDurumu yeni)
    {
        Durum = yeni;
        // DurumDegisti fires only on real transitions, because the public methods return false
        // before reaching this point.
        DurumDegisti?.Invoke(this, EventArgs.Empty);
    }
}
