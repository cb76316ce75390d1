/*
 * Opens a TCP connection to a host by resolving the name itself and racing its IPv4 and IPv6
 * addresses. BaglanAsync resolves the name, or uses a literal address as is, and hands the list to
 * SoketBaglanAsync. SoketBaglanAsync splits the list by family and runs one SeritAsync lane per
 * family, with the second lane starting after IkinciAileGecikmesi. The first socket that connects
 * is returned, and the other lane is cancelled.
 */
using System.Net;
using System.Net.Sockets;

namespace HusuVakti.Core.Ag;

/// <summary>
/// Happy Eyeballs (RFC 8305) – çift-yığın uyumlu soket bağlantısı.
/// Hostname'i biz çözeriz; IPv4 ve IPv6 adresleri ayrı seritlerde denenir
/// ve ilk başarılı bağlantı kullanılır.
/// </summary>
public static class CiftYiginBaglanti
{
    /// <summary>
    /// İkinci ailenin seritçi bağlantısının birinciden sonra başlaması
    /// için RFC 8305 önerilen gecikme (250 ms).
    /// </summary>
    public static readonly TimeSpan IkinciAileGecikmesi = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Hostname'i çözer (IP adresi verilmişse doğrudan kullanır), adreslere
    /// <see cref="SoketBaglanAsync"/> ile bağlanır ve soketin akışını döner.
    /// </summary>
    public static async ValueTask<Stream> BaglanAsync(DnsEndPoint hedef, CancellationToken ct)
    {
        var adresler = IPAddress.TryParse(hedef.Host, out var sabit)
            ? new[] { sabit }
            : await Dns.GetHostAddressesAsync(hedef.Host, ct).ConfigureAwait(false);

        var soket = await SoketBaglanAsync(adresler, hedef.Port, ct).ConfigureAwait(false);
        // The stream owns the socket, so disposing the returned stream also closes the connection.
        return new NetworkStream(soket, ownsSocket: true);
    }

    /// <summary>
    /// Bir adres listesine (IPv4/IPv6 karışık) bağlanır.
    ///
    /// İki aile de varsa Happy Eyeballs (RFC 8305) prensibiyle çalışır;
    /// bir tanesi yoksa klasik sıralı bağlanma yapılır.
    /// </summary>
    public static async Task<Socket> SoketBaglanAsync(IPAddress[] adresler, int port, CancellationToken ct)
    {
        // An empty list fails at once with the host-not-found socket error, before any lane
        // starts.
        if (adresler.Length == 0)
            throw new SocketException(11001 /* WSAHOST_NOT_FOUND */);

        // IPv4-eşlenmiş IPv6 adresleri IPv4'e çekilir.
        adresler = adresler.Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToArray();

        var v4 = adresler.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        var v6 = adresler.Where(a => a.AddressFamily != AddressFamily.InterNetwork).ToArray();

        if (v4.Length == 0) (v4, v6) = (v6, v4); // IPv4 yoksa ilk serit IPv6 adresleriyle çalışır

        if (v6.Length == 0)
            return await SeritAsync(v4, port, TimeSpan.Zero, ct).ConfigureAwait(false);

        // Her iki ailenin seri olarak denendiği yarışma bölgesi.
        using var yaris = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var serit1 = SeritAsync(v4, port, TimeSpan.Zero, yaris.Token);
        var serit2 = SeritAsync(v6, port, IkinciAileGecikmesi, yaris.Token);

        Task<Socket> kazanan = await Task.WhenAny(serit1, serit2).ConfigureAwait(false);
        var digeri = kazanan == serit1 ? serit2 : serit1;

        // If the first lane to finish failed, its exception is observed and the other lane is
        // awaited to its end without throwing; its result then becomes the candidate. For example,
        // an IPv4 refusal at 50 ms still leaves the IPv6 lane starting its attempts at 250 ms.
        if (!kazanan.IsCompletedSuccessfully)
        {
            try { _ = kazanan.Exception; } catch { }
            await ((Task)digeri).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            (kazanan, digeri) = (digeri, kazanan);
        }

        if (kazanan.IsCompletedSuccessfully)
        {
            // Cancelling stops the losing lane. If that lane still manages to connect a socket,
            // the continuation disposes it.
            yaris.Cancel();
            _ = digeri.ContinueWith(
                t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); else try { _ = t.Exception; } catch { } },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return kazanan.Result;
        }

        try { _ = kazanan.Exception; } catch { }
        // Caller cancellation takes priority over socket errors, so a cancelled call ends with
        // OperationCanceledException.
        if (ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);

        // When both lanes failed, the first lane's error is preferred. Rethrowing through
        // ExceptionDispatchInfo keeps its original stack trace.
        var hata = serit1.Exception?.InnerException ?? serit2.Exception?.InnerException
            ?? new SocketException(11001);
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(hata).Throw();
        throw hata;
    }

    /// <summary>
    /// Waits the given delay, then tries each address in turn. A SocketException moves on to the
    /// next address, while any other exception, such as cancellation, disposes the socket and ends
    /// the lane. When every address fails, the last socket error is thrown.
    /// </summary>
    private static async Task<Socket> SeritAsync(IPAddress[] adresler, int port, TimeSpan gecikme, CancellationToken ct)
    {
        if (gecikme > TimeSpan.Zero)
            await Task.Delay(gecikme, ct).ConfigureAwait(false);

        Exception? son = null;
        foreach (var a in adresler)
        {
            Socket? soket = null;
            try
            {
                soket = new Socket(a.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                await soket.ConnectAsync(new IPEndPoint(a, port), ct).ConfigureAwait(false);
                return soket;
            }
            catch (SocketException hata)
            {
                soket?.Dispose();
                son = hata; // başka bir adrese geç
            }
            catch
            {
                soket?.Dispose();
                throw;
            }
        }
        throw son ?? new SocketException(11001 /* WSAHOST_NOT_FOUND */);
    }
}
