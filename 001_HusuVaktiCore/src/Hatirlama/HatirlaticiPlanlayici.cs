/*
 * Turns daily prayer-time rows and reminder settings into future triggers, each set a chosen
 * number of minutes before that day's imsak. For each enabled setting it filters days by weekday
 * and, where required, by Hijri month. It then turns the local trigger time into an instant in the
 * clock's zone, drops instants already past, and builds the title and text. Results are sorted by
 * instant, then by type.
 */
namespace HusuVakti.Core.Hatirlama;

using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Models;
using HusuVakti.Core.Vakitler;

/// <summary>
/// Hatırlatıcı tetiklerini (imsak − "dakika önce") saf olarak planlar.
/// Ramazan filtresi yalnız "yalnız Ramazan" ayarı açık olan hatırlatıcılara uygulanır;
/// pazartesi/perşembe hatırlatıcısı yalnız o günlerde kurulur.
/// </summary>
public static class HatirlaticiPlanlayici
{
	private const int RamazanAyNo = 9; // HicriTakvim'in tanımı: AyNo == 9

	/// <summary>Verilen günler için şimdiden sonraki tetikleri zamana göre sıralı üretir.</summary>
	public static IReadOnlyList<HatirlaticiTetik> Planla(
		IReadOnlyList<GunlukVakitler> gunler,
		IReadOnlyList<HatirlaticiAyari> ayarlar,
		IClock saat)
	{
		// Read once so every trigger is compared against the same instant.
		DateTimeOffset simdi = saat.UtcNow;
		List<HatirlaticiTetik> tetikler = [];

		foreach (HatirlaticiAyari ayar in ayarlar)
		{
			if (!ayar.Acik)
			{
				continue;
			}

			foreach (GunlukVakitler gun in gunler)
			{
				if (!GunUygunMu(ayar, gun.Tarih))
				{
					continue;
				}

				// Example: imsak 05:10 with DakikaOnce 90 gives 03:40 local time that day. Longer
				// lead times can reach the previous calendar day, so 120 minutes before 01:30 is
				// 23:30 the night before.
				DateTimeOffset zaman = YerelAn(gun.Tarih.ToDateTime(gun.Imsak).AddMinutes(-ayar.DakikaOnce), saat.TimeZone);
				if (zaman <= simdi)
				{
					continue; // geçen an tetiği kurulmaz
				}

				tetikler.Add(new HatirlaticiTetik(ayar.Tur, zaman, gun.Tarih, gun.Imsak, Baslik(ayar.Tur), Metin(ayar.Tur, gun.Tarih, gun.Imsak)));
			}
		}

		// Triggers at the same instant are ordered by their type's enum order, which keeps the
		// output deterministic.
		return [.. tetikler.OrderBy(t => t.Zaman).ThenBy(t => t.Tur)];
	}

	public static string Baslik(HatirlaticiTuru tur) => tur switch
	{
		HatirlaticiTuru.Sahur => "Sahur",
		HatirlaticiTuru.Teheccud => "Teheccüd",
		HatirlaticiTuru.PazartesiPersembeOrucu => "Pazartesi/Perşembe orucu",
		_ => throw new ArgumentOutOfRangeException(nameof(tur), tur, "Bilinmeyen hatırlatıcı türü."),
	};

	public static string Metin(HatirlaticiTuru tur, DateOnly gun, TimeOnly imsak)
	{
		// The invariant culture keeps the 24-hour time text the same whatever the device locale.
		string saat = imsak.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		return tur switch
		{
			HatirlaticiTuru.Sahur => "Sahur vakti yaklaşıyor — imsak " + saat,
			HatirlaticiTuru.Teheccud => "Teheccüd vakti yaklaşıyor — imsak " + saat,
			HatirlaticiTuru.PazartesiPersembeOrucu => gun.DayOfWeek == DayOfWeek.Monday
				? "Pazartesi günü — imsak " + saat
				: "Perşembe günü — imsak " + saat,
			_ => throw new ArgumentOutOfRangeException(nameof(tur), tur, "Bilinmeyen hatırlatıcı türü."),
		};
	}

	private static bool GunUygunMu(HatirlaticiAyari ayar, DateOnly gun)
	{
		if (ayar.Tur == HatirlaticiTuru.PazartesiPersembeOrucu
			&& gun.DayOfWeek is not (DayOfWeek.Monday or DayOfWeek.Thursday))
		{
			return false;
		}

		// The day passes when the setting does not require Ramadan, or when the Hijri conversion
		// returns month 9. A null conversion result compares unequal, so the day is rejected.
		return !ayar.YalnizRamazan || HicriTakvim.Cevir(gun)?.AyNo == RamazanAyNo;
	}

	/// <summary>Yerel anı verilen dilimin ofsetiyle offset'li ana çevirir.
	/// Yerel an dilimde geçersizse (yaz saati geçişindeki boşluk) bir saat ileri kaydırılır.</summary>
	public static DateTimeOffset YerelAn(DateTime yerel, TimeZoneInfo dilim)
	{
		if (dilim.IsInvalidTime(yerel))
		{
			// A local time skipped by a spring-forward jump is moved past the gap; for example,
			// 02:30 becomes 03:30 when clocks jump from 02:00 to 03:00.
			yerel = yerel.AddHours(1);
		}

		// For an ambiguous time repeated when clocks go back, GetUtcOffset returns the zone's
		// standard offset.
		return new DateTimeOffset(yerel, dilim.GetUtcOffset(yerel));
	}
}
