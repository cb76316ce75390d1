/*
 * Loads the reminder settings into a dictionary keyed by reminder type when the page appears and
 * copies them onto the switches. The switches and step buttons then redraw the rows through one
 * shared refresh. Minute values live only in the dictionary, while on/off states are read from the
 * switches at save time. Saving asks for notification permission when anything is on, turns
 * everything off if it is refused, stores the reminder and greeting settings, and navigates up one
 * level.
 */
using HusuVakti.App.Services;
using HusuVakti.Core.Hatirlama;
namespace HusuVakti.App.Pages;

public partial class HatirlaticiAyarSayfasi : ContentPage
{
	private readonly HatirlaticiServisi _servis;
	private readonly VakitBildirimServisi _bildirim;
	private readonly TebrikServisi _tebrik;
	/// <summary>
	/// True while the page copies loaded values onto the switches, so that the Toggled events those
	/// assignments raise do not redraw a half-filled page.
	/// </summary>
	private bool _yukleniyor;
	private Dictionary<HatirlaticiTuru, HatirlaticiAyari> _ayar = new Dictionary<HatirlaticiTuru, HatirlaticiAyari>();

	public HatirlaticiAyarSayfasi(HatirlaticiServisi servis, VakitBildirimServisi bildirim, TebrikServisi tebrik)
	{
		InitializeComponent();
		_servis = servis;
		_bildirim = bildirim;
		_tebrik = tebrik;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		_yukleniyor = true;
		// ToDictionary throws on a duplicate Tur, and the indexers below throw
		// KeyNotFoundException if Sahur, Teheccud or PazartesiPersembe is missing.
		_ayar = _servis.AyarlariYukle().ToDictionary(a => a.Tur);
		SahurAnahtari.IsToggled = _ayar[HatirlaticiTuru.Sahur].Acik;
		SahurRamazanAnahtari.IsToggled = _ayar[HatirlaticiTuru.Sahur].YalnizRamazan;
		TeheccudAnahtari.IsToggled = _ayar[HatirlaticiTuru.Teheccud].Acik;
		PazPerAnahtari.IsToggled = _ayar[HatirlaticiTuru.PazartesiPersembeOrucu].Acik;
		TebrikAnahtari.IsToggled = _tebrik.Acik;
		_yukleniyor = false;
		GorunumuUygula();
	}

	private void GorunumuUygula()
	{
		Satir(HatirlaticiTuru.Sahur, SahurAnahtari, SahurDakikaSatiri, SahurDakika, SahurNot);
		Satir(HatirlaticiTuru.Teheccud, TeheccudAnahtari, TeheccudDakikaSatiri, TeheccudDakika, TeheccudNot);
		Satir(HatirlaticiTuru.PazartesiPersembeOrucu, PazPerAnahtari, PazPerDakikaSatiri, PazPerDakika, PazPerNot);
		SahurRamazanSatiri.IsVisible = SahurAnahtari.IsToggled;
		TebrikNot.Text = TebrikAnahtari.IsToggled ? "Cuma ve dini günlerde 09:00'da bir kez" : "Kapalı";
	}

	private void Satir(HatirlaticiTuru tur, Switch anahtar, Grid dakikaSatiri, Label dakika, Label not)
	{
		dakikaSatiri.IsVisible = anahtar.IsToggled;
		// The minute text comes from the dictionary even while its row is hidden; for example,
		// DakikaOnce 30 shows "imsaktan 30 dk önce".
		dakika.Text = $"imsaktan {_ayar[tur].DakikaOnce} dk önce";
		not.Text = anahtar.IsToggled ? "Açık" : "Kapalı";
	}

	private void Adimla(HatirlaticiTuru tur, int yon)
	{
		// The value returned by DakikaAdimla replaces the stored entry, so the new minutes last
		// until the page reloads or saves.
		_ayar[tur] = _ayar[tur].DakikaAdimla(yon);
		GorunumuUygula();
	}

	private void Anahtar_Toggled(object sender, ToggledEventArgs e)
	{
		if (!_yukleniyor)
			GorunumuUygula();
	}

	private void SahurAzalt_Clicked(object sender, EventArgs e) => Adimla(HatirlaticiTuru.Sahur, -1);

	private void SahurArttir_Clicked(object sender, EventArgs e) => Adimla(HatirlaticiTuru.Sahur, 1);

	private void TeheccudAzalt_Clicked(object sender, EventArgs e) => Adimla(HatirlaticiTuru.Teheccud, -1);

	private void TeheccudArttir_Clicked(object sender, EventArgs e) => Adimla(HatirlaticiTuru.Teheccud, 1);

	private void PazPerAzalt_Clicked(object sender, EventArgs e) => Adimla(HatirlaticiTuru.PazartesiPersembeOrucu, -1);

	private void PazPerArttir_Clicked(object sender, EventArgs e) => Adimla(HatirlaticiTuru.PazartesiPersembeOrucu, 1);

	private async void Kaydet_Clicked(object sender, EventArgs e)
	{
		var acik = new Dictionary<HatirlaticiTuru, bool>
		{
			[HatirlaticiTuru.Sahur] = SahurAnahtari.IsToggled,
			[HatirlaticiTuru.Teheccud] = TeheccudAnahtari.IsToggled,
			[HatirlaticiTuru.PazartesiPersembeOrucu] = PazPerAnahtari.IsToggled
		};

		// Because of short-circuiting, saving with every switch off never asks for permission.
		if ((acik.Values.Any(v => v) || TebrikAnahtari.IsToggled) && !await _bildirim.IzinIsteAsync())
		{
			foreach (var tur in acik.Keys.ToArray())
				acik[tur] = false;
			// These assignments raise Toggled, which redraws the page because _yukleniyor is false
			// at this point.
			SahurAnahtari.IsToggled = TeheccudAnahtari.IsToggled = PazPerAnahtari.IsToggled = false;
			TebrikAnahtari.IsToggled = false;
			Durum.Text = "Bildirim izni verilmedi; hatırlatıcılar kapalı kaydedildi.";
		}

		// Each loaded setting is copied with its DakikaOnce kept, and only Sahur's YalnizRamazan
		// is taken from its switch. Any loaded type missing from acik makes the indexer throw.
		var ayarlar = _ayar.Values
			.Select(a => a with
			{
				Acik = acik[a.Tur],
				YalnizRamazan = a.Tur == HatirlaticiTuru.Sahur ? SahurRamazanAnahtari.IsToggled : a.YalnizRamazan
			})
			.ToArray();

		await _servis.AyarlariKaydetAsync(ayarlar);
		await _tebrik.AcikKaydetAsync(TebrikAnahtari.IsToggled);
		await Shell.Current.GoToAsync("..");
	}
}
