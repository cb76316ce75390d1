/*
 * Requests nothing on this platform and completes immediately, without prompting the user or
 * reading any stored value.
 */
namespace HusuVakti.App.Services;

/// <summary>
/// Arka plan oynatma bildirimi için izin isteği; bu platformda izin istenmez.
/// </summary>
public static class OynatmaBildirimIzni
{
    private const string SorulduAnahtari = "kuran.oynatmaBildirimIzniSoruldu";

    public static async Task BirKezIsteAsync()
    {
        await Task.CompletedTask;
    }
}
