using System.Collections.Generic;

namespace HusuVakti.Core.Zikir;

/// <summary>
/// Kataloğun Kur'an verisine göre çözümlenmiş hali — ekrana giren dünyadır.
/// </summary>
public sealed record HazirZikirSecenekleri(
    IReadOnlyList<HazirZikir> Zikirler,
    IReadOnlyList<HazirZikir> Tekliler,
    IReadOnlyList<HazirTesbihat> Tesbihatlar,
    IReadOnlyList<string> Dusenler);
