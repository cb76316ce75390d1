// Starts the app through the host's platform stand-ins (stubs/MauiHost) and opens every route
// that AppShell registers once: each page must show without a throw or a missing resource.
using System.Reflection;

namespace HusuVakti.Tests;

[Collection("Uygulama")]
public class HostTests(Uygulama uygulama)
{
    [Fact]
    public void EveryRouteOfAppShellShows()
    {
        var host = uygulama.Host;
        var gosterilen = new List<Type>();
        Application.Current!.PageAppearing += (_, p) => { lock (gosterilen) gosterilen.Add(p.GetType()); };
        var rotalar = KayitliRotalar();
        Assert.Contains("kuran", rotalar.Keys);

        foreach (var (rota, tur) in rotalar)
        {
            lock (gosterilen) gosterilen.Clear();
            host.Git(rota);
            // A page opened without its parameters may say so and go back (zikir-sayac does):
            // it is enough that it was shown.
            lock (gosterilen) Assert.True(gosterilen.Contains(tur), $"{rota}: {tur.Name} was not shown");
            Assert.StartsWith("=== ", host.Goster());
            host.Komut("back", yazdir: false);
        }
        Assert.Empty(host.Hatalar);
    }

    /// <summary>Routes and page types registered with Routing.RegisterRoute (MAUI keeps them private).</summary>
    static Dictionary<string, Type> KayitliRotalar()
    {
        var rotalar = (System.Collections.IDictionary)typeof(Routing)
            .GetField("s_routes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var sonuc = new Dictionary<string, Type>();
        foreach (System.Collections.DictionaryEntry e in rotalar)
            if (e.Value!.GetType().GetField("_type", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(e.Value) is Type t)
                sonuc[(string)e.Key] = t;
        return sonuc;
    }
}
