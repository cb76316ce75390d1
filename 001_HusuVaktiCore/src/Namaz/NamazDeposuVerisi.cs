namespace HusuVakti.Core.Namaz;

/// <summary>
/// Kılındı defteri ve kaza sayacının ham durumu; düz veri modeli.
/// <see cref="INamazDeposu"/> bu nesneyi okuyup kaydeder.
/// <para>
/// Tarih anahtarları "yyyy-MM-dd" (InvariantCulture, cihazın yerel günü);
/// vakit adları <see cref="FarzVakti"/> enum değerinin adıyla eşleşir
/// ("Sabah", "Ogle", "Ikindi", "Aksam", "Yatsi", "Vitir"). Vakit adları
/// metin olarak saklandığından bilinmeyen bir ad olduğu gibi kalır.
/// </para>
/// </summary>
public sealed class NamazDeposuVerisi
{
    /// <summary>
    /// Şema sürümü; eski kayıtlarla uyum için saklanır.
    /// </summary>
    public int SemaSurumu { get; set; } = 1;

    /// <summary>
    /// Kılındı işaretleri. Dış anahtar "yyyy-MM-dd", iç liste kılınan vakitler.
    /// <see cref="KilinanDefteri"/> tarafından yönetilir.
    /// </summary>
    public Dictionary<string, List<string>> Kilinan { get; set; } = [];

    /// <summary>
    /// Kaza sayaçları. FarzVakti adı → toplam.
    /// </summary>
    public Dictionary<string, int> Borc { get; set; } = [];

    /// <summary>
    /// Vitir takibi; açıksa vitir de işaretlenebilir ve günlük özete dahil olur.
    /// </summary>
    public bool VitirAcik { get; set; }

    /// <summary>
    /// Defterin ilk kullanıldığı gün ("yyyy-MM-dd"); bundan önceki günler
    /// için öneri üretilmez.
    /// </summary>
    public string? IlkGun { get; set; }

    /// <summary>
    /// Dün önerisinin en son cevaplandığı gün; bu gün ve öncesi için öneri tekrar gösterilmez.
    /// </summary>
    public string? OneriCevaplananGun { get; set; }
}
