/*
 * Content kinds for verse, hadith and prayer items, and the six typed daily prayer-time keys.
 */
namespace HusuVakti.Core.Models;

public enum IcerikTuru { Ayet, Hadis, Dua }

/// <summary>Günlük namaz vakitlerinin tipli anahtarı.</summary>
public enum VakitTuru
{
    Imsak,
    Gunes,
    Ogle,
    Ikindi,
    Aksam,
    Yatsi,
}
