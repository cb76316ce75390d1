/*
 * Maps each reminder type and a slot index from 0 to 9 to a fixed notification id in its own block
 * of ten, starting at 201. It also lists every id in those blocks so all reminders can be
 * cancelled or renewed together.
 */
namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Hatırlatıcı bildirim kimliği eşlemesi: 201'den başlayarak her türe
/// 10'luk bir blok (sıra 0–9).
/// </summary>
public static class HatirlaticiKimlik
{
	public const int IlkKimlik = 201;
	public const int TurBasinaKimlik = 10;

	public static int Kimlik(HatirlaticiTuru tur, int sira)
	{
		if (sira is < 0 or >= TurBasinaKimlik)
		{
			throw new ArgumentOutOfRangeException(nameof(sira), sira, $"Sıra 0–{TurBasinaKimlik - 1} olmalı.");
		}

		// Example: a type whose integer value is 1, with sira 3, gives 201 + 10 + 3 = 214. Tumu
		// matches these ids only while the enum values run from 0 to count−1.
		return IlkKimlik + (int)tur * TurBasinaKimlik + sira;
	}

	/// <summary>Kapatmak/yenilemek için tüm hatırlatıcı türlerinin kimlik kümesi.</summary>
	public static IReadOnlyList<int> Tumu { get; } =
		[.. Enumerable.Range(IlkKimlik, Enum.GetValues<HatirlaticiTuru>().Length * TurBasinaKimlik)];
}
