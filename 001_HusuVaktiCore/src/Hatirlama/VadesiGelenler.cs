/*
 * Picks planned notifications whose instant falls after the last check, but no more than ten
 * minutes before now, and at or before now. It skips keys already shown and keeps one entry per
 * id.
 */
namespace HusuVakti.Core.Hatirlama;

/// <summary>
/// Son kontrolden bu yana vadesi gelmiş planlı bildirimleri bulur; zaten
/// gösterilenleri (anahtarlarına göre) ve azami gecikmeden eski olanları atlar.
/// </summary>
public static class VadesiGelenler
{
	/// <summary>Aşırı eski bir tetiği (örn. uzun uyku sonrası) geriye dönük göstermemek için alt sınır.</summary>
	public static readonly TimeSpan AzamiGecikme = TimeSpan.FromMinutes(10);

	public static IReadOnlyList<PlanliBildirim> Bul(
		IEnumerable<PlanliBildirim> tetikler,
		DateTimeOffset sonKontrol,
		DateTimeOffset simdi,
		IReadOnlySet<string>? zatenGosterilen = null)
	{
		// If the clock has not advanced, or has moved backward, nothing is returned.
		if (simdi <= sonKontrol)
		{
			return [];
		}

		DateTimeOffset alt = sonKontrol;
		DateTimeOffset gecikmeSiniri = simdi - AzamiGecikme;
		// Example: with the last check at 08:00 and now at 08:30, the lower bound becomes 08:20,
		// so a trigger at 08:15 is dropped. The bound itself is excluded, while now is included.
		if (gecikmeSiniri > alt)
		{
			alt = gecikmeSiniri;
		}

		// Only the latest instant for each id is kept, so no id fires twice in one batch. The
		// result is ordered by instant, then by id.
		return
		[
			.. tetikler
				.Where(t => t.An > alt && t.An <= simdi)
				.Where(t => zatenGosterilen is null || !zatenGosterilen.Contains(t.Anahtar))
				.GroupBy(t => t.Kimlik)
				.Select(g => g.OrderByDescending(t => t.An).First())
				.OrderBy(t => t.An)
				.ThenBy(t => t.Kimlik),
		];
	}
}
