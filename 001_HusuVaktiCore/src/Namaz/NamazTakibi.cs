/*
 * Loads the stored data once, hands that one object to both the marking book and the missed-prayer
 * counter, and writes it back only when Kaydet is called.
 */
using HusuVakti.Core.Abstractions;

namespace HusuVakti.Core.Namaz;

/// <summary>
/// Namaz deposu fasadı. Defter ve sayaç aynı veri nesnesini paylaşır; depo
/// yalnızca yükleme ve kaydetmeden sorumludur, kurallar
/// <see cref="KilinanDefteri"/> ile <see cref="KazaSayaci"/> sorumluluğundadır.
/// </summary>
public sealed class NamazTakibi
{
    private readonly INamazDeposu _depo;
    private readonly NamazDeposuVerisi _veri;

    /// <summary>
    /// Depoyu yükler ve defteri <paramref name="saat"/>'e bağlar.
    /// </summary>
    public NamazTakibi(INamazDeposu depo, IClock saat)
    {
        _depo = depo ?? throw new ArgumentNullException(nameof(depo));
        // Loaded before Defter is built, so a first-day stamp set by its constructor lands in this
        // object and is saved by the next Kaydet.
        _veri = depo.Yukle();
        Defter = new KilinanDefteri(_veri, saat);
        Kaza = new KazaSayaci(_veri);
    }

    /// <summary>
    /// Kılındı defteri (kılınma damgaları).
    /// </summary>
    public KilinanDefteri Defter { get; }

    /// <summary>
    /// Kaza sayaç deposu.
    /// </summary>
    public KazaSayaci Kaza { get; }

    /// <summary>
    /// Tüm depoyu bir kez yazar; çağıran değişiklik sonrası kaydeder.
    /// </summary>
    public void Kaydet() => _depo.Kaydet(_veri);

    /// <summary>
    /// Dünün kılınmamış vakitlerini kazaya ekler, dün önerisini kapatır ve
    /// eklenen vakit sayısını döndürür.
    /// </summary>
    public int DunIsaretsizleriKazayaEkle()
    {
        // Read before the suggestion is closed, because afterwards DunIsaretsiz returns an empty
        // list for the same day.
        IReadOnlyList<FarzVakti> isaretsiz = Defter.DunIsaretsiz();
        foreach (FarzVakti vakit in isaretsiz)
        {
            Kaza.Artir(vakit, 1);
        }

        // Closed even when the list is empty, so a second call on the same prayer day adds nothing
        // and returns 0; nothing is saved here.
        Defter.DunOnerisiniKapat();
        return isaretsiz.Count;
    }
}
