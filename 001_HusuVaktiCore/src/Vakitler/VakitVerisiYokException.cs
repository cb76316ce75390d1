namespace HusuVakti.Core.Vakitler;

/// <summary>Vakit verisinde istenen gün yok.</summary>
public sealed class VakitVerisiYokException(string message) : Exception(message);
