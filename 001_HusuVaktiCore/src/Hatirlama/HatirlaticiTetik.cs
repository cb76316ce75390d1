namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Planlayıcının ürettiği düz hatırlatıcı tetiği.
/// </summary>
public sealed record HatirlaticiTetik(
	HatirlaticiTuru Tur,
	DateTimeOffset Zaman,
	DateOnly Gun,
	TimeOnly Imsak,
	string Baslik,
	string Metin);
