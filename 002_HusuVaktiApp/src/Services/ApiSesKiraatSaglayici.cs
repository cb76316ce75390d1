/*
 * Maps each verse of a surah to its audio on the API server, /ses/{SSSAAA}.mp3 under the API base,
 * from the surah and verse numbers alone: nothing is asked here, so verses already on the device
 * play offline, and a verse the server lacks fails when it is downloaded.
 */
using System.Globalization;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.App.Services;

public sealed class ApiSesKiraatSaglayici : ISesKiraatSaglayici
{
    private readonly HttpClient _http;

    public ApiSesKiraatSaglayici(HttpClient http)
    {
        _http = http;
    }

    public Task<IReadOnlyList<AyetSesi>> SureSesleriAsync(int sureNo, int ayetSayisi, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AyetSesi>>(Enumerable.Range(1, ayetSayisi).Select(a => new AyetSesi(a,
            new Uri(_http.BaseAddress!, string.Create(CultureInfo.InvariantCulture, $"/ses/{sureNo:000}{a:000}.mp3")).AbsoluteUri)).ToList());
}
