/*
 * Holds the record that pairs a verse number with its audio URL, and the system-clock
 * implementation of IClock.
 */
using System;
using HusuVakti.Core.Hadisler;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Abstractions;

/// <summary>
/// Bir ayetin numarasını ses dosyasının URL'siyle eşler.
/// </summary>
public sealed record AyetSesi(int AyetNo, string Url);

public sealed class SystemClock : IClock
{
    /// <summary>
    /// A null time zone falls back to the local zone. LocalNow converts the current UTC instant
    /// into that zone on every read.
    /// </summary>
    public SystemClock(TimeZoneInfo timeZone = null)
    {
        TimeZone = timeZone ?? TimeZoneInfo.Local;
    }

    public TimeZoneInfo TimeZone { get; }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public DateTimeOffset LocalNow => TimeZoneInfo.ConvertTime(UtcNow, TimeZone);
}
