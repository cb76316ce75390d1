/*
 * Asks the API server for a surah's verse audio: GET /api/kiraat/{sure} gives [{ayetNo, url}] with
 * absolute URLs. A surah the server has no audio for (404), or whose list is not exactly verses 1..N,
 * becomes SesKiraatVerisiYokException.
 */
using System.Net;
using System.Net.Http.Json;
using HusuVakti.Core.Abstractions;

namespace HusuVakti.App.Services;

public sealed class ApiSesKiraatSaglayici : ISesKiraatSaglayici
{
    private readonly HttpClient _http;

    public ApiSesKiraatSaglayici(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<AyetSesi>> SureSesleriAsync(int sureNo, int ayetSayisi, CancellationToken ct = default)
    {
        using var yanit = await _http.GetAsync($"/api/kiraat/{sureNo}", ct);
        if (yanit.StatusCode == HttpStatusCode.NotFound)
            throw new SesKiraatVerisiYokException($"{sureNo}. surenin kıraat sesi sunucuda yok.");
        yanit.EnsureSuccessStatusCode();
        var sesler = (await yanit.Content.ReadFromJsonAsync<List<AyetSesi>>(ct) ?? [])
            .OrderBy(s => s.AyetNo).ToList();
        if (sesler.Count != ayetSayisi
            || sesler.Where((s, i) => s.AyetNo != i + 1 || !Uri.IsWellFormedUriString(s.Url, UriKind.Absolute)).Any())
            throw new SesKiraatVerisiYokException($"{sureNo}. surenin kıraat sesi eksik.");
        return sesler;
    }
}
