namespace HusuVakti.Core.Kuran;

/// <summary>Hatim ilerlemesinin özeti: okunan ve toplam sayı ile, varsa sıradaki cüz.</summary>
public sealed record HatimOzeti(int Okunan, int Toplam, int? SonrakiCuz);
