/*
 * Immutable records that carry place search results, a month of daily prayer times with Hijri
 * dates, today's times plus the next Imsak time, and the place the user chose.
 */
using System.Text.Json.Serialization;

namespace HusuVakti.App.Models;

/// <summary>Geocoding arama sonucu.</summary>
public sealed record KonumSonucu(
    int    Id,
    string Name,
    string AdminName,
    string CountryCode,
    double Lat,
    double Lon,
    string Timezone)
{
    /// <summary>
    /// A blank AdminName, or one equal to Name, is left out so the name is not repeated; for
    /// example, Name "X", AdminName "X" and CountryCode "TR" give "X, TR".
    /// </summary>
    public string GorunenAd => string.IsNullOrWhiteSpace(AdminName) || AdminName == Name
        ? $"{Name}, {CountryCode}"
        : $"{Name}, {AdminName}, {CountryCode}";
}

public sealed record HijriDto(
    int Day,
    string MonthTr,
    int Year,
    string Formatted);

public sealed record GunVakitDto(
    string   Date,
    HijriDto Hijri,
    string   Imsak,
    string   Gunes,
    string   Ogle,
    string   Ikindi,
    string   Aksam,
    string   Yatsi);

/// <summary>
/// Because of JsonIgnore, the serializer never reads or writes YerelHesap, so it stays false unless
/// set through init.
/// </summary>
public sealed record AyVakitleriDto(
    double              Lat,
    double              Lon,
    int                 Method,
    List<GunVakitDto>   Days)
{
    /// <summary>True ise vakitler cihazda yerel hesapla uretildi.</summary>
    [JsonIgnore]
    public bool YerelHesap { get; init; }
}

/// <summary>
/// ErtesiImsak is nullable and may be absent.
/// </summary>
public sealed record BugunVakitleri(GunVakitDto Bugun, string? ErtesiImsak, bool YerelHesap);

public sealed record SeciliKonum(int Id, string Ad, double Lat, double Lon, string Timezone);
