namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Bir vakit anı için yüzeye iletilecek düz bildirim (sabit
/// kimlik eşlemesi).
/// </summary>
public sealed record VakitBildirimi(int Kimlik, string Baslik, string Metin, DateTime Zaman);
