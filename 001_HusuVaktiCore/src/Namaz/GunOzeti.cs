using System;

namespace HusuVakti.Core.Namaz;

/// <summary>Bir günün kılınan ve toplam namaz sayısı özeti.</summary>
public readonly record struct GunOzeti(DateOnly Gun, int Kilinan, int Toplam);
