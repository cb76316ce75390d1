/*
 * Runs the editor for a tesbihat, a named sequence of steps that each pair a zikir with a
 * repetition target. TesbihatEditoruAc loads the current zikir list into _zikirSecenekleri and
 * rebuilds one row per step. Each row's picker index points into that list, and its (Picker,
 * Entry) pair is kept in _adimSatirlari, which must match the rows on screen.
 * TesbihatKaydet_Clicked checks the name and every row in order, builds TesbihatAdimi values,
 * saves through _servis and then refreshes the list. Every validation failure goes through
 * TesbihatHatasi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HusuVakti.App.Services;
using HusuVakti.Core.Zikir;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace HusuVakti.App.Pages;

// Zikirlerin listesi, liste üzerinden düzenleme, silme, ekleme, tıklanan zikrin
// sayacı, tesbihatlar ve ekler.
public partial class ZikirListesiSayfasi
{
	/// <summary>
	/// Closing the prayer picker returns to the zikir editor layer, not to the list.
	/// </summary>
	private void DuaSeciciKapat_Clicked(object sender, EventArgs e) => KatmanGoster(ZikirEditor);

	// === Tesbihat düzenleyicisi ===

	private void TesbihatEkle_Clicked(object sender, EventArgs e) => TesbihatEditoruAc(null);

	// id null: yeni tesbihat. Listede zikir yoksa tesbihat da boş; kullanıcı
	// önce zikir eklemeli, yazı bunu söyler.
	private void TesbihatEditoruAc(string? id)
	{
		// The options are reloaded on every open, and the save code indexes into this same list,
		// so it must not be replaced while the editor is open.
		_zikirSecenekleri = _servis.Zikirler();
		if (_zikirSecenekleri.Count == 0)
		{
			DisplayAlertAsync("Tesbihat", "Önce en az bir zikir ekle; tesbihat zikirleri sırayla dizer.", "Tamam");
			return;
		}
		_duzenlenenTesbihatId = id;
		TesbihatHata.IsVisible = false;
		var tesbihat = _servis.TesbihatBul(id);
		TesbihatEditorBaslik.Text = tesbihat is null ? "Tesbihat kur" : "Tesbihatı düzenle";
		TesbihatAdGirdisi.Text = tesbihat?.Ad ?? "";
		// The visible rows and _adimSatirlari are cleared together so the save loop never sees
		// rows from an earlier session.
		AdimSatirlari.Children.Clear();
		_adimSatirlari.Clear();
		if (tesbihat is null)
		{
			// Yeni tesbihat boş bir adımla açılır.
			AdimSatiriEkle(null, null);
		}
		else
		{
			foreach (var adim in tesbihat.Adimlar)
			{
				AdimSatiriEkle(adim.ZikirId, adim.Hedef);
			}
		}
		AdimEkleDugmeGuncelle();
		KatmanGoster(TesbihatEditor);
	}

	private void AdimEkle_Clicked(object sender, EventArgs e)
	{
		// The limit of 20 is checked here as well as by the button's enabled state.
		if (_adimSatirlari.Count >= 20)
		{
			return;
		}
		AdimSatiriEkle(null, null);
		AdimEkleDugmeGuncelle();
	}

	private void AdimEkleDugmeGuncelle() => AdimEkleDugme.IsEnabled = _adimSatirlari.Count < 20;

	// Bir adım satırı kurar ve düzenleyiciye ekler; tüm satırlar
	// _adimSatirlari'nda toplanır, «Kaydet» tek seferde bakar.
	private void AdimSatiriEkle(string? zikirId, int? hedef)
	{
		var secici = new Picker
		{
			Title = "Zikir",
			ItemsSource = _zikirSecenekleri.Select(z => z.Ad).ToList(),
			TextColor = Renk("BrandCream", Colors.White),
			TitleColor = Renk("BrandGoldLight", Colors.Goldenrod),
			BackgroundColor = Renk("BrandNavy", Colors.Black),
			MinimumHeightRequest = 44
		};
		SemanticProperties.SetDescription(secici, "Adımın zikri");
		var girdi = new Entry
		{
			Placeholder = "Hedef",
			Keyboard = Keyboard.Numeric,
			MaxLength = 5,
			WidthRequest = 90,
			MinimumHeightRequest = 44,
			TextColor = Renk("BrandCream", Colors.White),
			PlaceholderColor = Renk("BrandGoldLight", Colors.Goldenrod),
			BackgroundColor = Renk("BrandNavy", Colors.Black)
		};
		SemanticProperties.SetDescription(girdi, "Adımın hedefi, zorunlu");
		var sil = new Button
		{
			Text = "✕",
			MinimumHeightRequest = 44,
			MinimumWidthRequest = 44,
			Padding = new Thickness(0),
			CornerRadius = 10,
			BackgroundColor = Colors.Transparent,
			TextColor = Renk("BrandGoldLight", Colors.Goldenrod)
		};
		SemanticProperties.SetDescription(sil, "Adımı kaldır");
		var satir = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 6
		};
		satir.Add(secici, 0, 0);
		satir.Add(girdi, 1, 0);
		satir.Add(sil, 2, 0);
		// If the stored zikir is no longer in the options, the picker stays unselected, and saving
		// then asks the user to choose a zikir for that step.
		if (zikirId is not null)
		{
			var index = -1;
			for (var i = 0; i < _zikirSecenekleri.Count; i++)
			{
				if (_zikirSecenekleri[i].Id == zikirId)
				{
					index = i;
					break;
				}
			}
			if (index >= 0)
			{
				secici.SelectedIndex = index;
			}
		}
		if (hedef is { } sayi)
		{
			// The target is written with the invariant culture so the invariant parse at save time
			// reads it back the same way.
			girdi.Text = sayi.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
		// Seçici değişip hedef boşsa kutucuk zikrin varsayılan hedefiyle dolar.
		// Kullanıcının yazdığı hedef silinmez; kutucuk yalnız boşsa dolar.
		secici.SelectedIndexChanged += (_, _) =>
		{
			// For example, choosing a zikir whose default Hedef is 33 while the box is empty fills
			// in "33". A zikir with no default leaves the box empty.
			if (secici.SelectedIndex >= 0 && string.IsNullOrWhiteSpace(girdi.Text) &&
				_zikirSecenekleri[secici.SelectedIndex].Hedef is { } varsayilan)
			{
				girdi.Text = varsayilan.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
		};
		// The tuple holds the row's own controls, so Remove matches only this row's entry.
		var kayit = (secici, girdi);
		sil.Clicked += (_, _) =>
		{
			if (_adimSatirlari.Count <= 1)
			{
				return; // Tesbihatta en az bir adım olsun.
			}
			_adimSatirlari.Remove(kayit);
			AdimSatirlari.Children.Remove(satir);
			AdimEkleDugmeGuncelle();
		};
		_adimSatirlari.Add(kayit);
		AdimSatirlari.Children.Add(satir);
	}

	private void TesbihatKaydet_Clicked(object sender, EventArgs e)
	{
		var ad = (TesbihatAdGirdisi.Text ?? "").Trim();
		if (ad.Length == 0)
		{
			TesbihatHatasi("Tesbihata bir ad yaz.");
			return;
		}
		var adimlar = new List<TesbihatAdimi>();
		// Rows are checked in order, and the first failure stops the save, reported with a 1-based
		// step number (i = 0 gives "1.").
		for (var i = 0; i < _adimSatirlari.Count; i++)
		{
			var (secici, girdi) = _adimSatirlari[i];
			if (secici.SelectedIndex < 0)
			{
				TesbihatHatasi($"{i + 1}. adım için bir zikir seç.");
				return;
			}
			// Tesbihat ilerlemesi hedefe varınca döner; hedefsiz adım hiç dönmez ve
			// tesbihat öylece takılır. Boş ya da geçersiz kutucuk bu yüzden yazıyla söylenir.
			if (!int.TryParse(girdi.Text?.Trim(), System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var adimHedef))
			{
				TesbihatHatasi($"{i + 1}. adımın hedefi zorunlu; hedefsiz adım tesbihatta ilerleyemez.");
				return;
			}
			// A value that parses but is out of range, such as 0, is rejected by Olustur. Every
			// ArgumentException from it is reported as a range error.
			try
			{
				adimlar.Add(TesbihatAdimi.Olustur(_zikirSecenekleri[secici.SelectedIndex].Id, adimHedef));
			}
			catch (ArgumentException)
			{
				TesbihatHatasi($"{i + 1}. adımın hedefi 1 ile 99999 arasında olmalı.");
				return;
			}
		}
		try
		{
			// Passing null as the id appears to be how the service is asked to create a new entry.
			// Its ArgumentException message is shown to the user as is.
			_servis.TesbihatKaydet(_duzenlenenTesbihatId, ad, adimlar);
		}
		catch (ArgumentException hata)
		{
			TesbihatHatasi(hata.Message);
			return;
		}
		// Persisting, closing the layer and refreshing happen only after a successful save, so a
		// failed save leaves the editor open with the user's input.
		_servis.HemenKaydet();
		KatmaniKapat();
		Yenile();
	}

	// Yalnız bu düzenleyicinin hatası.
	private void TesbihatHatasi(string mesaj)
	{
		TesbihatHata.Text = mesaj;
		TesbihatHata.IsVisible = true;
		// The message is announced as well as shown, so screen reader users hear the error.
		SemanticScreenReader.Announce(mesaj);
	}
}
