/*
 * Counts remembrance clicks toward an optional target and tracks the current count, the completed
 * rounds and a running session total. Each counted click first saves the prior count and round, so
 * undo can go back step by step. Without "stop at target", reaching the target wraps the count to
 * zero and adds a round. With it, the count stays at the target until a reset or a target change.
 * Both the constructor and a target change run Duzelt, which brings an existing count back in line
 * with the current target.
 */
namespace HusuVakti.Core.Zikir;

/// <summary>Hazır zikir hedefleri ve özel hedef sınırları.</summary>
public static class ZikirHedefleri
{
    /// <summary>Özel hedefin geçerli alt sınırı.</summary>
    public const int EnAz = 1;

    /// <summary>Özel hedefin geçerli üst sınırı.</summary>
    public const int EnCok = 99999;

    /// <summary>
    /// Null means free mode and is valid; otherwise the bounds are inclusive, so 0 and 100000 are
    /// rejected.
    /// </summary>
    public static bool Gecerli(int? hedef) => hedef is null or (>= EnAz and <= EnCok);

    /// <summary>Hızlı seçim düğmelerindeki hazır zikir hedefleri.</summary>
    public static readonly int[] Hazirlar = [33, 99, 100];
}

/// <summary>Sayaç tıklayınca sayaçta tam olarak olacağı değer.</summary>
/// <param name="Artti">false ise tıklama yok sayıldı (hedefte dur + hedefe ulaşıldı).</param>
/// <param name="HedefeUlasildi">Bu tıklamayla hedefe ulaşıldı.</param>
/// <param name="TurTamamlandi">Bu tıklamayla bir tur tamamlandı.</param>
/// <param name="YeniSayim">Sayaçta gösterilecek değer; tur biterken her zaman 0.</param>
public readonly record struct ZikirSayimSonucu(
    bool Artti,
    bool HedefeUlasildi,
    bool TurTamamlandi,
    int YeniSayim);

/// <summary>Sayım, tur, oturum toplamı ve geri alma geçmişi.</summary>
public sealed class ZikirSayaci
{
    /// <summary>En fazla bu kadar son tıklama geri alınabilir.</summary>
    public const int GeriAlmaDerinligi = 200;

    public int Sayim { get; private set; }
    public int Tur { get; private set; }
    /// <summary>Turlar hariç toplam saymalar.</summary>
    public int OturumToplami { get; private set; }
    /// <summary>Hedef; null = özgür mod.</summary>
    public int? Hedef { get; private set; }
    public bool HedefteDur { get; private set; }

    /// <summary>
    /// Holds the (count, round) pair from before each counted click, oldest first; ignored clicks
    /// add nothing.
    /// </summary>
    private readonly LinkedList<(int Sayim, int Tur)> _gecmis = [];

    public ZikirSayaci(
        int? hedef = null,
        bool hedefteDur = false,
        int sayim = 0,
        int tur = 0,
        int oturumToplami = 0)
    {
        if (!ZikirHedefleri.Gecerli(hedef))
            throw new ArgumentOutOfRangeException(nameof(hedef));
        ArgumentOutOfRangeException.ThrowIfNegative(sayim);
        ArgumentOutOfRangeException.ThrowIfNegative(tur);
        ArgumentOutOfRangeException.ThrowIfNegative(oturumToplami);

        Hedef = hedef;
        HedefteDur = hedefteDur;
        Sayim = sayim;
        Tur = tur;
        OturumToplami = oturumToplami;
        // Normalises a restored count; for example, target 33 with count 70 and no stop becomes
        // round +2, count 4.
        Duzelt();
    }

    public bool GeriAlinabilir => _gecmis.Count > 0;

    /// <summary>
    /// Example without stop: target 33 and count 32 saves (32, round), raises the count to 33, then
    /// wraps it to 0 with round +1 and returns (true, true, true, 0).
    /// </summary>
    public ZikirSayimSonucu Arttir()
    {
        // Hedefte dur modunda sayı, bir sonraki sıfırlamaya kadar hedefte onaylanır.
        if (HedefteDur && Hedef is { } onaylananHedef && Sayim >= onaylananHedef)
            return new ZikirSayimSonucu(false, false, false, Sayim);

        _gecmis.AddLast((Sayim, Tur));
        // Once there are more than 200 entries, the oldest is discarded, so earlier clicks can no
        // longer be undone.
        while (_gecmis.Count > GeriAlmaDerinligi)
            _gecmis.RemoveFirst();

        Sayim++;
        OturumToplami++;

        if (Hedef is { } aktifHedef && Sayim >= aktifHedef)
        {
            if (HedefteDur)
                return new ZikirSayimSonucu(true, true, false, Sayim);

            Sayim = 0;
            Tur++;
            return new ZikirSayimSonucu(true, true, true, 0);
        }
        return new ZikirSayimSonucu(true, false, false, Sayim);
    }

    /// <summary>
    /// Restores the saved count and round together, so undoing the click that wrapped a round
    /// brings back the old round. The session total drops by one but never goes below zero.
    /// </summary>
    public bool GeriAl()
    {
        if (_gecmis.Last is not { } son)
            return false;
        _gecmis.RemoveLast();
        Sayim = son.Value.Sayim;
        Tur = son.Value.Tur;
        if (OturumToplami > 0)
            OturumToplami--;
        return true;
    }

    /// <summary>
    /// Hedef and HedefteDur are kept; only the counters and the undo history are cleared.
    /// </summary>
    public void Sifirla()
    {
        Sayim = 0;
        Tur = 0;
        OturumToplami = 0;
        _gecmis.Clear();
    }

    /// <summary>Hedefi değiştirir; geri alma geçmişi silinir (eski geçmiş yeni hedefle tutarsız kalırdı).</summary>
    public void HedefDegistir(int? yeniHedef, bool? hedefteDur = null)
    {
        if (!ZikirHedefleri.Gecerli(yeniHedef))
            throw new ArgumentOutOfRangeException(nameof(yeniHedef));
        Hedef = yeniHedef;
        if (hedefteDur is { } bayrak)
            HedefteDur = bayrak;
        _gecmis.Clear();
        Duzelt();
    }

    private void Duzelt()
    {
        if (Hedef is not { } hedef || Sayim < hedef)
            return;
        if (HedefteDur)
        {
            Sayim = hedef;
        }
        else
        {
            // Example: target 10 with count 25 becomes round +2, count 5.
            Tur += Sayim / hedef;
            Sayim %= hedef;
        }
    }
}
