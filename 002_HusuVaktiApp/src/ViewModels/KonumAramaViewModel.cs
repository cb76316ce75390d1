/*
 * Backs the location picker. Typing into AramaMetni asks the API's place search through the shared
 * HttpClient (a newer query cancels the older one) and fills Sonuclar. Sec stores a result through
 * KonumDeposu; SecGpsAsync asks the server for the place nearest a GPS point and stores it the same
 * way.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using HusuVakti.App.Models;
using HusuVakti.App.Services;

namespace HusuVakti.App.ViewModels;

public sealed class KonumAramaViewModel : INotifyPropertyChanged
{
    private readonly HttpClient _http;
    private readonly KonumDeposu _depo;
    private CancellationTokenSource? _arama;
    private string _aramaMetni = "";
    private string _durumMesaji = "Şehir veya ilçe adı yaz.";

    public KonumAramaViewModel(HttpClient http, KonumDeposu depo)
    {
        _http = http;
        _depo = depo;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<KonumSonucu> Sonuclar { get; } = new();

    public string AramaMetni
    {
        get => _aramaMetni;
        set
        {
            if (_aramaMetni == value) return;
            _aramaMetni = value ?? "";
            Degisti();
            _ = AraAsync(_aramaMetni);
        }
    }

    public string DurumMesaji
    {
        get => _durumMesaji;
        private set { _durumMesaji = value; Degisti(); }
    }

    /// <summary>Searches for the text; a blank text asks for nothing and says why.</summary>
    public async Task AraAsync(string metin)
    {
        _arama?.Cancel();
        var arama = _arama = new CancellationTokenSource();
        var sorgu = metin.Trim();
        Sonuclar.Clear();
        if (sorgu.Length == 0)
        {
            DurumMesaji = "Aramak için şehir veya ilçe adı yaz.";
            return;
        }

        DurumMesaji = "Aranıyor…";
        try
        {
            var sonuclar = await _http.GetFromJsonAsync<List<KonumSonucu>>(
                "/api/locations/search?q=" + Uri.EscapeDataString(sorgu), arama.Token) ?? [];
            if (arama.IsCancellationRequested) return;
            foreach (var s in sonuclar) Sonuclar.Add(s);
            DurumMesaji = sonuclar.Count == 0 ? $"\"{sorgu}\" için sonuç bulunamadı." : $"{sonuclar.Count} sonuç";
        }
        catch (OperationCanceledException) when (arama.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            if (!arama.IsCancellationRequested) DurumMesaji = "Sunucuya ulaşılamadı; konum araması şu an yapılamıyor.";
        }
    }

    public void Sec(KonumSonucu sonuc) =>
        _depo.Kaydet(new SeciliKonum(sonuc.Id, sonuc.GorunenAd, sonuc.Lat, sonuc.Lon, sonuc.Timezone));

    /// <summary>Asks the server for the place nearest the point and stores it as <see cref="Sec"/> does;
    /// a failed request or an empty reply throws.</summary>
    public async Task SecGpsAsync(double lat, double lon)
    {
        var yerler = await _http.GetFromJsonAsync<List<KonumSonucu>>(
            string.Create(CultureInfo.InvariantCulture, $"/api/locations/nearest?lat={lat}&lon={lon}"));
        Sec(yerler?.FirstOrDefault() ?? throw new InvalidOperationException("Bu nokta için yer bulunamadı."));
    }

    private void Degisti([CallerMemberName] string? ad = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
}
