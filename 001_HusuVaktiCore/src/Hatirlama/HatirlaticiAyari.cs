/*
 * Holds one reminder's settings and keeps its lead time on a 5-minute grid between 5 and 240
 * minutes. Every default starts switched off, and only the pre-dawn meal reminder is limited to
 * Ramadan by default.
 */
namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Tek bir ibadet hatırlatıcısının ayarı: tür, açık/kapalı, imsaktan kaç dakika
/// önce, yalnız Ramazan'da mı.
/// </summary>
public sealed record HatirlaticiAyari(
	HatirlaticiTuru Tur,
	bool Acik,
	int DakikaOnce,
	bool YalnizRamazan)
{
	public const int EnAzDakika = 5;
	public const int EnCokDakika = 240;
	/// <summary>
	/// Used both for rounding and for single steps. For example, DakikaSinirla(92) gives 90, 93
	/// gives 95, 12.5-style midpoints round away from zero, and 2 rounds to 0 before being clamped
	/// up to 5.
	/// </summary>
	public const int DakikaAdimi = 5;

	/// <summary>Varsayılanlar: sahur −90 dk (yalnız Ramazan),
	/// teheccüd −120 dk (Ramazan dışı da açık olabilir), pazartesi/perşembe −60 dk.</summary>
	public static HatirlaticiAyari Varsayilan(HatirlaticiTuru tur) => tur switch
	{
		HatirlaticiTuru.Sahur => new HatirlaticiAyari(tur, false, 90, true),
		HatirlaticiTuru.Teheccud => new HatirlaticiAyari(tur, false, 120, false),
		HatirlaticiTuru.PazartesiPersembeOrucu => new HatirlaticiAyari(tur, false, 60, false),
		_ => throw new ArgumentOutOfRangeException(nameof(tur), tur, "Bilinmeyen hatırlatıcı türü."),
	};

	public static IReadOnlyList<HatirlaticiAyari> Varsayilanlar { get; } =
		[.. Enum.GetValues<HatirlaticiTuru>().Select(Varsayilan)];

	/// <summary>5 dk adımına yuvarlar ve [5, 240] aralığına sınırlar.</summary>
	public static int DakikaSinirla(int dakika)
		=> Math.Clamp((int)Math.Round(dakika / (double)DakikaAdimi, MidpointRounding.AwayFromZero) * DakikaAdimi,
			EnAzDakika, EnCokDakika);

	/// <summary>
	/// Only the sign of yon counts: any positive value adds 5 and any negative value subtracts 5.
	/// At 240 another step up stays at 240. A zero yon just re-rounds and clamps the current value.
	/// </summary>
	public HatirlaticiAyari DakikaAdimla(int yon) => this with { DakikaOnce = DakikaSinirla(DakikaOnce + Math.Sign(yon) * DakikaAdimi) };
}
