namespace HusuVakti.Core.Models;

/// <summary>
/// Şehir kaydı (konum, saat dilimi, nüfus).
/// </summary>
public sealed record LocationRecord(
    int Id,
    string Name,
    string AdminName,
    string CountryCode,
    double Lat,
    double Lon,
    string Timezone,
    long Population,
    string NameFold);
