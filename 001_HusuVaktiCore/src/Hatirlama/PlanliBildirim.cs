namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Planlı bildirimlerin platform köprüsüyle taşınan ortak şekli:
/// sabit kimlik + tam an + başlık/metin.
/// </summary>
public sealed record PlanliBildirim(int Kimlik, DateTimeOffset An, string Baslik, string Metin)
{
	/// <summary>Dönüşte (foreground) çekilen planlı bildirimlerin tekilleştirme anahtarı.</summary>
	public string Anahtar => $"{Kimlik}@{An.UtcTicks}";
}
