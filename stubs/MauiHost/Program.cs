// Stand-in for the platform that starts the app (Windows, Android), which can't run here: a
// console program that starts the app through its own MauiProgram.CreateMauiApp() and reads the
// user's commands line by line from standard input (see Host.Komut):
//   HUSUVAKTI_API_URL=http://127.0.0.1:8080 dotnet run --project stubs/MauiHost
// Environment: HUSUVAKTI_VERI (data folder), HUSUVAKTI_KONUM=lat,lon (the device's location),
// HUSUVAKTI_AG=wifi|hucresel|yok (the network).
using HusuVakti.MauiHost;

var yansit = Console.IsInputRedirected; // a scripted run shows each command it reads
Console.OutputEncoding = System.Text.Encoding.UTF8;
string? Oku()
{
    var satir = Console.ReadLine();
    if (satir is not null && yansit) Console.WriteLine("> " + satir);
    return satir;
}

using var host = Host.Baslat(HusuVakti.App.MauiProgram.CreateMauiApp, cevapOku: _ => Oku());
Console.WriteLine(host.Goster());
while (Oku() is { } satir && host.Komut(satir)) { }
