using System.Text.Json.Serialization;

namespace HusuVakti.Core.Vakitler;

/// <summary>
/// Widget'ın okuduğu besleme dosyasının şeması. Alanlar GÜNCEL VAKİTLERİ taşır;
/// "sıradaki vakit" bu vakitlerden widget'da anlık hesaplanır.
/// </summary>
public sealed record VakitKaydi(
    // Tüm vakitler yerel saat (HH:mm); Timezone yorumlar ve bayatlığı ölçer.
    [property: JsonRequired] TimeOnly Imsak,
    [property: JsonRequired] TimeOnly Gunes,
    [property: JsonRequired] TimeOnly Ogle,
    [property: JsonRequired] TimeOnly Ikindi,
    [property: JsonRequired] TimeOnly Aksam,
    [property: JsonRequired] TimeOnly Yatsi,
    [property: JsonRequired] TimeOnly ErtesiImsak,
    [property: JsonRequired] string Timezone,   // "Europe/Istanbul"
    string? KonumAd,                            // "Istanbul" / "Konum yok"
    DateOnly? Gun = null,                       // hangi güne ait
    double? Lat = null,
    double? Lon = null);
