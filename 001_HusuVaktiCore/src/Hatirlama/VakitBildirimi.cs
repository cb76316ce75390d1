namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// ADR-0020: bir vakit anı için yüzeye iletilecek düz bildirim (§8.4 sabit
/// kimlik eşlemesi).
/// </summary>
public sealed record VakitBildirimi(int Kimlik, string Baslik, string Metin, DateTime Zaman);
