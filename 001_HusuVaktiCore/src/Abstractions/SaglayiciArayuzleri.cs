/*
 * Declares the service boundaries the core depends on: a clock with a fixed time zone, and
 * providers for random content, hadith, Quran text, recitation audio and daily prayer times.
 * Methods that pick an item of the day take an IClock argument instead of reading the time
 * themselves. Each provider is async except the random content source, which returns its items
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HusuVakti.Core.Hadisler;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Abstractions;

public interface IClock
{
    TimeZoneInfo TimeZone { get; }
    DateTimeOffset UtcNow { get; }
    DateTimeOffset LocalNow { get; }
}

public interface IIcerikSaglayici
{
    IcerikModeli RastgeleAyet();
    IcerikModeli RastgeleHadis();
    IcerikModeli RastgeleDua();
}

public interface IHadisServisi
{
    Task<IReadOnlyList<Hadis>> TumunuGetirAsync();
    Task<Hadis> GetirAsync(int id);

    Task<Hadis> SonrakiAsync(int id);
    Task<Hadis> OncekiAsync(int id);
    Task<Hadis> GununHadisiAsync(IClock saat);
}

/// <summary>
/// Kuran kıraat sesleri — her ayeti kendi ses URL'siyle eşler.
/// </summary>
public interface ISesKiraatSaglayici
{
    /// <summary>
    /// <paramref name="sureNo"/> surenin <paramref name="ayetSayisi"/> ayeti
    /// için ses URL listesi, artan <see cref="AyetSesi.AyetNo"/> sırasında.
    /// </summary>
    Task<IReadOnlyList<AyetSesi>> SureSesleriAsync(int sureNo, int ayetSayisi, CancellationToken ct = default);
}

public interface IKuranSaglayici
{
    /// <summary>
    /// Total page count shared by every implementation. The page-based methods address pages by
    /// number.
    /// </summary>
    public const int SayfaSayisi = 604;
    Task<IReadOnlyList<Sure>> SureleriGetirAsync();
    Task<Sure> SureGetirAsync(int sureNo);
    /// <summary>
    /// The translation source is optional here. MealKaynaklariGetirAsync lists the available
    /// sources.
    /// </summary>
    Task<IReadOnlyList<AyetGorunumu>> SureAyetleriGetirAsync(int sureNo, string mealKaynak = null);
    Task<IReadOnlyList<string>> MealKaynaklariGetirAsync();
    Task<AyetGorunumu> GununAyetiAsync(IClock saat);
    Task<IReadOnlyList<AyetGorunumu>> AyetAraAsync(string sorgu, int limit = 40);
    Task<IReadOnlyList<AyetGorunumu>> SayfaAyetleriAsync(int sayfaNo, string mealKaynak = null);
    /// <summary>
    /// Nullable results let a verse with no known page, or a juz with no page range, be reported
    /// without an exception.
    /// </summary>
    Task<int?> AyetinSayfasiAsync(int sureNo, int ayetNo);
    Task<SayfaAraligi?> CuzSayfaAraligiAsync(int cuzNo);
}

public interface IVakitSaglayici
{
    /// <summary>
    /// <paramref name="tarih"/> gününün imsak/güneş/öğle/ikindi/akşam/yatsı
    /// vakitlerini getirir.
    /// </summary>
    Task<GunlukVakitler> GetirAsync(DateOnly tarih, CancellationToken cancellationToken = default);
}
