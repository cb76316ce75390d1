/*
 * Drives a two-mode reader page. On first appearance it picks the prayer or hadith service
 * according to the navigation query, loads every record into the list, and re-filters that full
 * set as the search text changes. Tapping a card, or an "id" query, fetches one record through the
 * service and fills the detail controls; previous and next ask the service for the neighbour of
 * the current id. The hardware back key, Shell back arrow and list button all return to the list
 * while the detail grid is visible. OnAppearing reads _dua and the pending id, which
 * ApplyQueryAttributes sets.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Hadisler;

namespace HusuVakti.App.Pages;

/// <summary>
/// Hadîs-i Şerîf okuyucusu.
///
/// Arayüz iki modludur: LİSTE (başlık + arama + hadis kartları) ve DETAY (bir hadis,
/// "listeye dön"le geri gelinir). Arama hem çeviri hem kaynak metnini tarar.
/// Detayda önceki/sonraki ile gezinilir.
/// </summary>
public partial class HadisSayfasi : ContentPage, IQueryAttributable
{
	private readonly HadisServisiFabrikasi _hadisFabrika;
	private readonly DuaServisiFabrikasi _duaFabrika;
	private IHadisServisi? _servis;
	private IReadOnlyList<Hadis> _hadisler = Array.Empty<Hadis>();
	/// <summary>
	/// Id of the record shown in detail; previous/next and the scroll-back in ListeyeDon use it. It
	/// stays 0 until a record is opened.
	/// </summary>
	private int _aktifId;
	/// <summary>
	/// Set only after a successful load, so a failed load is retried on the next appearance.
	/// </summary>
	private bool _yuklendi;
	/// <summary>
	/// Consumed once in OnAppearing, so returning to the page does not reopen the same record.
	/// </summary>
	private int? _acilistaAcilacakId;
	private bool _dua;   // navigasyonla "kaynak=dua" geldiyse: Dua/Zikir moduna geçer

	public HadisSayfasi(HadisServisiFabrikasi hadisFabrika,
	                    DuaServisiFabrikasi duaFabrika)
	{
		InitializeComponent();
		_hadisFabrika = hadisFabrika;
		_duaFabrika = duaFabrika;

		// Sizes come from stored preferences with defaults 28 and 15, then are clamped: a stored
		// 60 becomes 48, and a stored meal size of 10 becomes 14.
		ArapcaMetin.FontSize = Math.Clamp(Preferences.Get("kuran.arapcaBoyut", 28d), 24, 48);
		double mealBoyut = Math.Clamp(Preferences.Get("kuran.mealBoyut", 15d), 14, 28);
		TurkceMetin.FontSize = mealBoyut;
		SerhMetin.FontSize = mealBoyut;

		// Shell geri oku da aynı geri davranışını kullanır.
		Shell.SetBackButtonBehavior(this, new BackButtonBehavior
		{
			Command = new Command(async () => await GeriAsync())
		});
	}

	/// <summary>
	/// Android donanım geri tuşu ve Shell geri oku aynı davranır: detaydaysa önce
	/// listeye dönülür, liste modundaysa her zamanki geri gidilir.
	/// </summary>
	protected override bool OnBackButtonPressed()
	{
		// Returning true consumes the key press so the page is not popped.
		if (DetayGrid.IsVisible) { ListeyeDon(); return true; }
		return base.OnBackButtonPressed();
	}

	private async Task GeriAsync()
	{
		if (DetayGrid.IsVisible) { ListeyeDon(); return; }
		await Shell.Current.GoToAsync("..");
	}

	/// <summary>Listeye dön — arama metni korunur, listede aktif hadis görünür kalır.</summary>
	private void ListeyeDon()
	{
		SerhKapat();
		ModuAyarla(detay: false);
		// The lookup uses the full loaded list. With no match, for example id 0 before any
		// selection, nothing is scrolled, and any ScrollTo failure is ignored.
		var h = _hadisler.FirstOrDefault(x => x.Id == _aktifId);
		if (h is null) return;
		try { HadisListesi.ScrollTo(h, position: ScrollToPosition.Center, animate: false); } catch { }
	}

	public void ApplyQueryAttributes(IDictionary<string, object> query)
	{
		// Compared case-insensitively; only "dua" switches modes, and nothing here switches back.
		if (query.TryGetValue("kaynak", out var k) && string.Equals(Convert.ToString(k), "dua", StringComparison.OrdinalIgnoreCase))
			_dua = true;
		// A value that does not parse as an int is ignored.
		if (query.TryGetValue("id", out var raw) && int.TryParse(Convert.ToString(raw), out int id))
			_acilistaAcilacakId = id;
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		if (!_yuklendi)
		{
			try
			{
				YukleniyorGoster(true);
				// Mod, navigasyon parametreleri atandıktan sonra belirlenir (ctor'da değil).
				if (_dua) { Title = "Dua ve Zikirler"; ListeBaslikMetni.Text = "Dua ve Zikirler"; AramaKutusu.Placeholder = "Dua/zikir ara…"; }
				_servis = _dua ? await _duaFabrika.GetAsync() : await _hadisFabrika.GetAsync();
				_hadisler = await _servis.TumunuGetirAsync();
				HadisListesi.ItemsSource = _hadisler;
				ListeAltBaslik.Text = _dua ? $"Dua/zikir havuzu — {_hadisler.Count} kayıt" : $"Hadis havuzu — {_hadisler.Count} hadis";
				_yuklendi = true;
			}
			catch
			{
				await DisplayAlertAsync("Hadîs-i Şerîf", "İçerik açılamadı. Lütfen uygulamayı yeniden başlatmayı deneyin.", "Tamam");
			}
			finally
			{
				YukleniyorGoster(false);
			}
		}

		// Also runs after a failed load; _servis is then null and DetayGosterAsync returns at
		// once.
		if (_acilistaAcilacakId is int id)
		{
			_acilistaAcilacakId = null;
			await DetayGosterAsync(id);
		}
	}

	private void Arama_TextChanged(object? sender, TextChangedEventArgs e)
	{
		// Always filters the full loaded set, never the previous result.
		HadisListesi.ItemsSource = HadisArama.Ara(_hadisler, e.NewTextValue);
	}

	private async void Hadis_Tapped(object? sender, TappedEventArgs e)
	{
		if (sender is BindableObject { BindingContext: Hadis h })
			await DetayGosterAsync(h.Id);
	}

	private async void Onceki_Clicked(object? sender, EventArgs e)
	{
		if (_servis is null) return;
		// A null result leaves the current record on screen.
		var h = await _servis.OncekiAsync(_aktifId);
		if (h is not null) DetayDoldur(h);
	}

	private async void Sonraki_Clicked(object? sender, EventArgs e)
	{
		if (_servis is null) return;
		var h = await _servis.SonrakiAsync(_aktifId);
		if (h is not null) DetayDoldur(h);
	}

	private void ListeyeDon_Clicked(object? sender, EventArgs e) => ListeyeDon();

	private async Task DetayGosterAsync(int id)
	{
		if (_servis is null) return;
		var h = await _servis.GetirAsync(id);
		// An unknown id leaves the page in list mode.
		if (h is null) return;
		DetayDoldur(h);
		ModuAyarla(detay: true);
	}

	private void DetayDoldur(Hadis h)
	{
		_aktifId = h.Id;
		DetayBaslik.Text = _dua ? "Dua ve Zikirler" : "Hadîs-i Şerîf";
		ArapcaMetin.Text = h.Arapca;
		// The Arabic label and its separator hide together when the Arabic text is blank.
		ArapcaMetin.IsVisible = ArapcaAyrac.IsVisible = !string.IsNullOrWhiteSpace(h.Arapca);
		TurkceMetin.Text = h.Turkce;
		SihhatEtiketi.Text = h.Sihhat;
		SihhatRozet.IsVisible = !string.IsNullOrWhiteSpace(h.Sihhat);
		KaynakEtiketi.Text = string.IsNullOrWhiteSpace(h.Kaynak) ? "" : "Kaynak: " + h.Kaynak;
		SerhMetin.Text = h.Serh;
		SerhBolum.IsVisible = h.SerhVar;
		// Every newly shown record starts with the commentary collapsed.
		SerhKapat();
	}

	private void SerhKapat()
	{
		SerhKart.IsVisible = false;
		SerhButon.Text = "Şerhi göster ▾";
	}

	private void SerhAcKapat_Clicked(object? sender, EventArgs e)
	{
		// Toggles from the card's current visibility, keeping the button text in step.
		bool acik = !SerhKart.IsVisible;
		SerhKart.IsVisible = acik;
		SerhButon.Text = acik ? "Şerhi gizle ▴" : "Şerhi göster ▾";
	}

	private void ModuAyarla(bool detay)
	{
		ListeBasligi.IsVisible = !detay;
		DetayUst.IsVisible = detay;
		HadisListesi.IsVisible = !detay;
		DetayGrid.IsVisible = detay;
	}

	private void YukleniyorGoster(bool goster)
	{
		Yukleniyor.IsVisible = goster;
		Yukleniyor.IsRunning = goster;
	}
}
