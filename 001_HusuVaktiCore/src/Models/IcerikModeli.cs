namespace HusuVakti.Core.Models;

/// <summary>
/// İçerik motorundan gelen tek içerik kaydı.
/// </summary>
public sealed record IcerikModeli(
    IcerikTuru Tur,
    string ArapcaMetin,
    string Okunus,
    string Metin,
    string Kaynak,
    string Tema);
