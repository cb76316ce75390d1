namespace HusuVakti.Core.Zikir;

/// <summary>
/// Hazır tesbihatın bir adımı — içinde yaşayan <see cref="HazirZikir"/> nesnesini taşır.
/// </summary>
public sealed record HazirTesbihatAdimi(HazirZikir Zikir, int Hedef);
