using System.Diagnostics;
using System.Text.RegularExpressions;

namespace HusuVakti.Tests;

/// <summary>
/// Starts the API stand-in (stubs/api/server.js) on a free loopback port for the tests that use it,
/// with SES_KLASORU pointing at a temporary folder of verse files, and stops it afterwards.
/// </summary>
public sealed class ApiSunucusu : IDisposable
{
    private readonly Process _node;

    public ApiSunucusu()
    {
        SesKlasoru = Directory.CreateTempSubdirectory("hv-ses-").FullName;
        var kok = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(kok, "HusuVakti.sln"))) kok = Path.GetDirectoryName(kok)!;
        var bilgi = new ProcessStartInfo("node", Path.Combine(kok, "stubs", "api", "server.js"))
        {
            RedirectStandardOutput = true,
            Environment = { ["PORT"] = "0", ["SES_KLASORU"] = SesKlasoru },
        };
        _node = Process.Start(bilgi)!;
        // ReadLine blocks, so reading runs on a task and the constructor can bound the wait at 30
        // seconds.
        var basla = Task.Run(() =>
        {
            string? satir;
            while ((satir = _node.StandardOutput.ReadLine()) is not null)
            {
                var m = Regex.Match(satir, @"listening on (http://\S+)");
                if (m.Success) return m.Groups[1].Value;
            }
            throw new InvalidOperationException("API stand-in ended before listening");
        });
        Adres = basla.Wait(TimeSpan.FromSeconds(30)) ? basla.Result : throw new TimeoutException("API stand-in did not start");
    }

    public string Adres { get; }
    public string SesKlasoru { get; }

    public HttpClient Istemci() => new() { BaseAddress = new Uri(Adres) };

    public void Dispose()
    {
        _node.Kill(entireProcessTree: true);
        // Waiting for exit means the server has stopped before its verse folder is deleted.
        _node.WaitForExit();
        Directory.Delete(SesKlasoru, recursive: true);
    }
}
