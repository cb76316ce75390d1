/*
 * Wraps another clock: UTC time comes from the source unchanged, while local time and the zone
 * come from the zone given here.
 */
namespace HusuVakti.Core.Hatirlama;

using HusuVakti.Core.Abstractions;

/// <summary>
/// Kaynak saati verilen zaman dilimiyle birleştiren saat: UTC anı kaynaktan,
/// yerel anı atanmış dilimden verir.
/// </summary>
public sealed class DilimliSaat : IClock
{
	private readonly IClock kaynak;
	private readonly TimeZoneInfo dilim;

	public DilimliSaat(IClock kaynak, TimeZoneInfo dilim)
	{
		this.kaynak = kaynak;
		this.dilim = dilim;
	}

	public TimeZoneInfo TimeZone => dilim;

	public DateTimeOffset UtcNow => kaynak.UtcNow;

	/// <summary>
	/// Converts the source's UTC instant on each read, so the local offset follows daylight-saving
	/// changes in the zone.
	/// </summary>
	public DateTimeOffset LocalNow => TimeZoneInfo.ConvertTime(kaynak.UtcNow, dilim);
}
