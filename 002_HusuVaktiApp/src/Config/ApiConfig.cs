/*
 * Resolves the API root on every read. It uses HUSUVAKTI_API_URL when that is non-blank, with
 * trailing slashes removed, and otherwise the built-in default.
 */
namespace HusuVakti.App.Config;

/// <summary>Mobil isteklerinin gideceği API köküyle normalize edilir.</summary>
public static class ApiConfig
{
    private const string CanliUrl = "https://husu-api.example";
    private const string LokalUrl = "http://localhost:8080";

    public static string BaseUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("HUSUVAKTI_API_URL");
            return string.IsNullOrWhiteSpace(url) ? CanliUrl : url.TrimEnd('/');
        }
    }
}
