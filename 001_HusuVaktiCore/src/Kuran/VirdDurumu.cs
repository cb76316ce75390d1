/*
 * Holds the daily reading goal, its progress and the saved state as records, and builds reminder
 * texts and a three-day reminder list from them. Planla walks day by day from the local date of
 * the given time and formats each entry with Metin, which joins Ozet and Birim.
 */
namespace HusuVakti.Core.Kuran;

/// <summary>Vird hedefi; sayı gerçek vird birimleriyle ölçülür (sayfa/âyet/cüz).</summary>
public sealed record VirdHedefi(VirdTuru Tur, int Miktar);

/// <summary>Günlük vird ilerlemesi — UI ve hatırlatma metni bundan beslenir.</summary>
public readonly record struct VirdIlerlemesi(int Yapilan, int Hedef, bool Tamam);

/// <summary>Vird günü, okunan sayfa/âyet/cüzler ve son hatırlatma günü.</summary>
public sealed record VirdDurumu
{
    public DateOnly Gun { get; init; }
    public IReadOnlyList<int> OkunanSayfalar { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> OkunanAyetler { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> TamamlananCuzler { get; init; } = Array.Empty<int>();
    public DateOnly? SonHatirlatmaGunu { get; init; }
}

/// <summary>3-gün hatırlatma planı: her gün sabit saatte, ardışık üç günlük
/// liste. Çekirdekte yan etkisiz.</summary>
public static class VirdHatirlatmaPlani
{
    /// <summary>Serinin uzunluğu — üç gün kuralı.</summary>
    public const int Ufuk = 3;

    /// <summary>UI/bildirim metninde kullanılan vird birimi etiketi.</summary>
    public static string Birim(VirdTuru tur) => tur switch
    {
        VirdTuru.Ayet => "âyet",
        VirdTuru.Cuz => "cüz",
        _ => "sayfa",
    };

    /// <summary>''yapılan/hedef birim'' biçiminde ilerleme özeti.</summary>
    public static string Ozet(VirdIlerlemesi ilerleme, VirdTuru tur)
        => $"{ilerleme.Yapilan}/{ilerleme.Hedef} {Birim(tur)}";

    public static string Metin(VirdIlerlemesi ilerleme, VirdTuru tur)
        => $"Bugünkü vird: {Ozet(ilerleme, tur)}";

    /// <summary>Bugünden başlayarak her gün ''saat''te bir hatırlatma üretir;
    /// bugünkü hatırlatma yalnız vird bitmemişse ve saat henüz geçmemişse
    /// eklenir. Liste her zaman <see cref="Ufuk"/> kayıt içerir.</summary>
    public static IReadOnlyList<VirdHatirlatma> Planla(
        DateTime yerelSimdi,
        TimeOnly saat,
        VirdHedefi hedef,
        VirdIlerlemesi bugunIlerleme)
    {
        var bugun = DateOnly.FromDateTime(yerelSimdi);
        var liste = new List<VirdHatirlatma>();
        // The loop stops on the number of entries, not on days, so when today is skipped the list
        // covers the next three days. Example: at 21:00 with a 20:00 reminder, the entries fall on
        // tomorrow and the two days after.
        var gun = bugun;
        while (liste.Count < Ufuk)
        {
            // The date is combined with the fixed time of day, so every entry falls at the same
            // clock time.
            var zaman = gun.ToDateTime(saat);
            if (gun == bugun)
            {
                // Saat geçtiyse ya da vird bitmişse bugün için hatırlatma eklenmez.
                if (!bugunIlerleme.Tamam && zaman > yerelSimdi)
                    liste.Add(new VirdHatirlatma(zaman, Metin(bugunIlerleme, hedef.Tur)));
            }
            else
            {
                // Sonraki günlerin metni sıfır ilerlemeyle hesaplanır.
                var yeni = new VirdIlerlemesi(0, Math.Max(1, hedef.Miktar), false);
                liste.Add(new VirdHatirlatma(zaman, Metin(yeni, hedef.Tur)));
            }
            gun = gun.AddDays(1);
        }
        return liste;
    }
}

/// <summary>Zamanlanmış tek hatırlatma — ''Zaman'' yerel saattir; UI bunu
/// kendi bildirim API'sine verir.</summary>
public sealed record VirdHatirlatma(DateTime Zaman, string Metin);
