/*
 * Wraps an inner HTTP handler and retries GET requests up to three times. A retry happens on a
 * transient status code or on a network error or per-attempt timeout. Other methods pass straight
 * through, and cancellation by the caller is never retried.
 */
using System.Net;

namespace HusuVakti.App.Services;

/// <summary>
/// Geçici ağ/sunucu hatalarında GET isteklerini en fazla üç kez dener;
/// denemeler arasında 1 ve 2 sn beklenir, her deneme 8 sn ile sınırlıdır.
/// GET dışındaki istekler olduğu gibi iletilir.
/// </summary>
public sealed class DirencliHttpHandler : DelegatingHandler
{
    private const int DenemeSayisi = 3;
    private static readonly TimeSpan DenemeZamanAsimi = TimeSpan.FromSeconds(8);

    public DirencliHttpHandler(HttpMessageHandler icHandler) : base(icHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken iptalJetonu)
    {
        if (istek.Method != HttpMethod.Get)
        {
            return await base.SendAsync(istek, iptalJetonu);
        }

        Exception? sonHata = null;

        for (int deneme = 1; deneme <= DenemeSayisi; deneme++)
        {
            // Each attempt gets its own linked source, so the 8-second limit resets per attempt
            // while still honouring the caller's token.
            using var sureSiniri = CancellationTokenSource.CreateLinkedTokenSource(iptalJetonu);
            sureSiniri.CancelAfter(DenemeZamanAsimi);

            try
            {
                HttpResponseMessage yanit = await base.SendAsync(istek, sureSiniri.Token);

                // On the third attempt even a transient status is returned as is, so the caller
                // sees the real response rather than an exception.
                if (!GeciciHataMi(yanit.StatusCode) || deneme == DenemeSayisi)
                {
                    return yanit;
                }

                Gunluk.Bilgi(
                    "ag",
                    $"{istek.RequestUri?.PathAndQuery} → {(int)yanit.StatusCode}, " +
                    $"yeniden deneniyor ({deneme}/{DenemeSayisi})");

                yanit.Dispose();
                // A retried status response is not an error, so an exception from an earlier
                // attempt is not carried forward.
                sonHata = null;
            }
            catch (OperationCanceledException) when (iptalJetonu.IsCancellationRequested)
            {
                // Only the caller's cancellation propagates unchanged; the 8-second timeout falls
                // to the next catch and is retried.
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // Buradaki iptal, kendi 8 sn'lik limitimiz; dışarıdan gelen
                // iptal yukarıda yeniden fırlatılır.
                sonHata = ex;

                if (deneme == DenemeSayisi)
                {
                    break;
                }

                Gunluk.Bilgi(
                    "ag",
                    $"{istek.RequestUri?.PathAndQuery} → {ex.GetType().Name}, " +
                    $"yeniden deneniyor ({deneme}/{DenemeSayisi})");
            }

            // Waits 2^(attempt−1) seconds: 1 s after the first attempt and 2 s after the second.
            // The caller's token can interrupt the wait, which throws out of the method.
            await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, deneme - 1)), iptalJetonu);
        }

        // Reached only after the third attempt fails with an exception, so sonHata is that last
        // exception.
        throw sonHata ?? new HttpRequestException("İstek tüm denemelerde başarısız oldu.");
    }

    private static bool GeciciHataMi(HttpStatusCode kod) => kod switch
    {
        HttpStatusCode.RequestTimeout => true,
        HttpStatusCode.TooManyRequests => true,
        HttpStatusCode.InternalServerError => true,
        HttpStatusCode.BadGateway => true,
        HttpStatusCode.ServiceUnavailable => true,
        HttpStatusCode.GatewayTimeout => true,
        _ => false
    };
}
