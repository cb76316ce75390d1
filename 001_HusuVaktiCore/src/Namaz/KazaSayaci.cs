/*
 * Edits the makeup-prayer counts in the Borc dictionary of the data object it is given, keyed by
 * each prayer's enum name. Every change goes through Yaz and stays within 0 to EnCokBorc, and
 * entries that drop to zero are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HusuVakti.Core.Namaz;

/// <summary>
/// Kaza borcu; her farz vakti için adıyla Borc sözlüğüne yazılır.
/// </summary>
public sealed class KazaSayaci
{
    public const int EnCokBorc = 99999;

    private readonly NamazDeposuVerisi _veri;

    public KazaSayaci(NamazDeposuVerisi veri)
    {
        _veri = veri ?? throw new ArgumentNullException(nameof(veri));
    }

    /// <summary>
    /// A missing key reads as 0.
    /// </summary>
    public int Borc(FarzVakti vakit) => _veri.Borc.GetValueOrDefault(vakit.ToString());

    /// <summary>
    /// Negative counts clamp to 0, which removes the entry, and large counts clamp to EnCokBorc.
    /// </summary>
    public void Ayarla(FarzVakti vakit, int adet) => Yaz(vakit, Math.Clamp(adet, 0, EnCokBorc));

    public void Artir(FarzVakti vakit, int adet = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(adet);
        // The sum is taken in long so a large adet cannot overflow before the cap, so 99990 plus
        // 50 stores 99999.
        Yaz(vakit, (int)Math.Min(Borc(vakit) + (long)adet, EnCokBorc));
    }

    public void Azalt(FarzVakti vakit, int adet = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(adet);
        // Subtracting more than the current count stops at 0 and removes the entry.
        Yaz(vakit, Math.Max(0, Borc(vakit) - adet));
    }

    /// <summary>Borç varsa bir tane düşülür; yoksa false döner.</summary>
    public bool KazaKildim(FarzVakti vakit)
    {
        if (Borc(vakit) <= 0)
            return false;
        Yaz(vakit, Borc(vakit) - 1);
        return true;
    }

    public int Toplam(IEnumerable<FarzVakti> vakitler) => vakitler.Sum(Borc);

    /// <summary>
    /// Sıfıra inen borç kaydı sözlükten silinir.
    /// </summary>
    private void Yaz(FarzVakti vakit, int deger)
    {
        var anahtar = vakit.ToString();
        // Zero is never stored, so the dictionary holds only positive counts.
        if (deger == 0)
            _veri.Borc.Remove(anahtar);
        else
            _veri.Borc[anahtar] = deger;
    }
}
