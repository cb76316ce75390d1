/*
 * Defines tesbihat steps, each a dhikr id with a fixed target, and saved tesbihats that hold a
 * trimmed name and an ordered, bounded list of steps. TesbihatSirasi runs such a list as a state
 * machine. Arttir counts the current step, moves to the next step when the target is reached, and
 * marks the tesbihat complete after the last step. Each count first saves the current position in
 * an undo log of at most 200 entries, which GeriAl restores. Results report which dhikr was
 * counted and whether a step or the whole tesbihat finished.
 */
namespace HusuVakti.Core.Zikir;

/// <summary>Tesbihatın <b>bir</b> adımı: zikir kimliği ve somut hedefi
/// (<b>1..99999</b>).</summary>
public sealed class TesbihatAdimi
{
    public TesbihatAdimi(string zikirId, int hedef)
    {
        if (string.IsNullOrWhiteSpace(zikirId))
        {
            throw new ArgumentException("Adımın zikir kimliği boş olamaz.", nameof(zikirId));
        }
        if (hedef is < ZikirHedefleri.EnAz or > ZikirHedefleri.EnCok)
        {
            throw new ArgumentOutOfRangeException(nameof(hedef), "Tesbihat adımının hedefi 1..99999 olmalı.");
        }
        ZikirId = zikirId;
        Hedef = hedef;
    }

    public string ZikirId { get; }

    public int Hedef { get; }

    /// <summary>Hedefli zikirden adım üretir; hedefsiz zikir ⇒ ArgumentException.</summary>
    public static TesbihatAdimi Olustur(string zikirId, int? hedef)
    {
        // A null target becomes an ArgumentException here, so a dhikr without a target cannot
        // become a step.
        if (hedef is null)
        {
            throw new ArgumentException("Hedefsiz adım tesbihata eklenemez.", nameof(hedef));
        }
        return new TesbihatAdimi(zikirId, hedef.Value);
    }
}

/// <summary>
/// Kaydedilen <b>bir</b> tesbihat: stabil kimlik + ad + SIRALI adım listesi +
/// sıra + isteğe bağlı hazır paket anahtarı.
/// </summary>
public sealed class Tesbihat
{
    /// <summary>En çok ad karakteri.</summary>
    public const int AdEnCok = 150;
    /// <summary>En çok adım.</summary>
    public const int AdimEnCok = 20;

    public Tesbihat(string id, string ad, IReadOnlyList<TesbihatAdimi> adimlar, int sira, string? hazirAnahtar = null)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Tesbihat kimliği boş olamaz.", nameof(id));
        }
        // The name is trimmed before the checks, so "  x  " is stored as "x" and the length limit
        // applies to the trimmed text.
        var aday = (ad ?? string.Empty).Trim();
        if (aday.Length == 0)
        {
            throw new ArgumentException("Tesbihat adı boş olamaz.", nameof(ad));
        }
        if (aday.Length > AdEnCok)
        {
            throw new ArgumentException($"Tesbihat adı en çok {AdEnCok} karakter olabilir.", nameof(ad));
        }
        ArgumentNullException.ThrowIfNull(adimlar);
        if (adimlar.Count == 0)
        {
            throw new ArgumentException("Tesbihatta en az bir adım olmalı.", nameof(adimlar));
        }
        if (adimlar.Count > AdimEnCok)
        {
            throw new ArgumentException($"Tesbihatta en çok {AdimEnCok} adım olabilir.", nameof(adimlar));
        }
        if (adimlar.Any(a => a is null))
        {
            throw new ArgumentException("Adım boş olamaz.", nameof(adimlar));
        }
        Id = id;
        Ad = aday;
        // ToList copies the steps, so later changes to the caller's list do not reach this object.
        Adimlar = adimlar.ToList();
        Sira = sira;
        // A key that is only whitespace is stored as null.
        HazirAnahtar = string.IsNullOrWhiteSpace(hazirAnahtar) ? null : hazirAnahtar;
    }

    public string Id { get; }

    public string Ad { get; }

    public IReadOnlyList<TesbihatAdimi> Adimlar { get; }

    public int Sira { get; }

    /// <summary>Hazır paketten gelen tesbihatın paket anahtarı; boşsa <c>null</c>.</summary>
    public string? HazirAnahtar { get; }

    /// <summary>Yeni stabil kimlik.</summary>
    public static string YeniId() => Guid.NewGuid().ToString("N");
}

/// <summary>
/// <see cref="TesbihatSirasi.Arttir"/> sonucu: sayım arttı mı, sayılan zikir,
/// adım bitti mi, tesbihat tamamlandı mı.
/// </summary>
public readonly record struct TesbihatSonucu(bool Artti, string? SayilanZikirId, bool AdimBitti, bool Tamamlandi);

/// <summary>
/// <see cref="TesbihatSirasi.GeriAl"/> sonucu: geri alınan adımın zikir kimliği.
/// </summary>
public readonly record struct TesbihatGeriAlSonucu(string ZikirId);

/// <summary>
/// Saf tesbihat <b>sırası</b> makinesi: adımları yazıldığı sırayla sayar; her adım
/// hedefi kadar sayılır, dolunca sıradaki başlar, sonuncudan sonra tamamlanır.
/// </summary>
public sealed class TesbihatSirasi
{
    /// <summary>Geri alma defteri en çok kaç adım.</summary>
    public const int GeriAlmaDerinligi = 200;

    public TesbihatSirasi(IReadOnlyList<TesbihatAdimi> adimlar, int adimIndex = 0, int sayim = 0)
    {
        ArgumentNullException.ThrowIfNull(adimlar);
        if (adimlar.Count == 0)
        {
            throw new ArgumentException("Tesbihatta en az bir adım olmalı.", nameof(adimlar));
        }
        Adimlar = adimlar.ToList();
        // Out-of-range positions are clamped instead of rejected; for example, adimIndex 7 with
        // three steps becomes 2.
        AdimIndex = Math.Clamp(adimIndex, 0, adimlar.Count - 1);
        Sayim = Math.Clamp(sayim, 0, adimlar[AdimIndex].Hedef);
        // Dolmuş sayım ⇒ sonraki adıma geç (son adımsa tamamlandı).
        if (Sayim >= Adimlar[AdimIndex].Hedef)
        {
            // A full last step marks the tesbihat complete and stays on that step; for steps (33,
            // 33, 34), position (1, 33) becomes step 2 with count 0.
            if (AdimIndex == Adimlar.Count - 1)
            {
                Tamamlandi = true;
            }
            else
            {
                AdimIndex++;
                Sayim = 0;
            }
        }
    }

    /// <summary>Adımların kopyası.</summary>
    public IReadOnlyList<TesbihatAdimi> Adimlar { get; }

    /// <summary>Sayılan adım (0-tabanlı; <see cref="Tamamlandi"/>'da son adım).</summary>
    public int AdimIndex { get; private set; }

    /// <summary>Mevcut adımın sayımı.</summary>
    public int Sayim { get; private set; }

    /// <summary>Son adım doldu.</summary>
    public bool Tamamlandi { get; private set; }

    /// <summary>Aktif adım (tamamlandıysa SON adım).</summary>
    public TesbihatAdimi MevcutAdim => Adimlar[AdimIndex];

    /// <summary>Adım sayısı.</summary>
    public int ToplamAdim => Adimlar.Count;

    /// <summary>Kalan sayım (<see cref="TesbihatAdimi.Hedef"/> − <see cref="Sayim"/>;
    /// tamamlanmışta 0).</summary>
    public int KalanSayim => Tamamlandi ? 0 : MevcutAdim.Hedef - Sayim;

    /// <summary>Geri alınacak sayım var mı.</summary>
    public bool GeriAlinabilir => _gecmis.Count > 0;

    /// <summary>En eski giriş FIFO düşer.</summary>
    private readonly LinkedList<(int AdimIndex, int Sayim)> _gecmis = new();

    /// <summary>Bir sayım (zaten tamamlandıysa değiştirmeden, artmamış sonuç).</summary>
    public TesbihatSonucu Arttir()
    {
        if (Tamamlandi)
        {
            // No log entry is made here, so after completion an undo still reverts the last real
            // count.
            return new TesbihatSonucu(false, null, false, false);
        }
        // The position is saved before it changes; beyond 200 entries the oldest is dropped, so at
        // most 200 counts can be undone.
        _gecmis.AddLast((AdimIndex, Sayim));
        if (_gecmis.Count > GeriAlmaDerinligi)
        {
            _gecmis.RemoveFirst();
        }
        // The id is read before the step can move on, so the result names the dhikr that was
        // counted and not the next one.
        var zikirId = MevcutAdim.ZikirId;
        Sayim++;
        if (Sayim < MevcutAdim.Hedef)
        {
            return new TesbihatSonucu(true, zikirId, false, false);
        }
        // Example: steps (A, 3), (B, 1). The third tap ends A and moves to B with count 0, and the
        // fourth tap completes the tesbihat.
        if (AdimIndex == Adimlar.Count - 1)
        {
            Tamamlandi = true;
            return new TesbihatSonucu(true, zikirId, true, true);
        }
        AdimIndex++;
        Sayim = 0;
        return new TesbihatSonucu(true, zikirId, true, false);
    }

    /// <summary>En son sayımı geri alır — gerekirse önceki adıma döner; defter
    /// boşsa <c>null</c>.</summary>
    public TesbihatGeriAlSonucu? GeriAl()
    {
        // An empty log returns null and leaves the state unchanged.
        if (_gecmis.Last is null)
        {
            return null;
        }
        var son = _gecmis.Last.Value;
        _gecmis.RemoveLast();
        // Restoring the saved position goes back to the previous step when the undone count had
        // moved on; for example, B at 0 becomes A at 2.
        AdimIndex = son.AdimIndex;
        Sayim = son.Sayim;
        // Every saved position was taken before completion, so undoing always leaves the tesbihat
        // incomplete.
        Tamamlandi = false;
        return new TesbihatGeriAlSonucu(Adimlar[AdimIndex].ZikirId);
    }

    /// <summary>Sıfırla: BAŞA DÖN (adım 1, sayım 0, defter boş).</summary>
    public void Sifirla()
    {
        AdimIndex = 0;
        Sayim = 0;
        Tamamlandi = false;
        // Clearing the log prevents an undo from going back past the reset.
        _gecmis.Clear();
    }
}
