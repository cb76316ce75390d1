/*
 * Turns a single verse request into a cached audio file. It asks the recitation provider for the
 * URL list of a whole surah and keeps that list in fields for the last surah used. It then hands
 * the verse's URL to SesOnbellek, which downloads the file unless it is already cached.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Kuran;

namespace HusuVakti.App.Services;

public sealed class SesAyetIndirici : IAyetIndirici
{
    private readonly ISesKiraatSaglayici _kiraat;
    private readonly SesOnbellek _onbellek;
    private readonly Func<int, int> _sureAyetSayisi;

    private int _sure;
    private IReadOnlyList<AyetSesi> _urller;

    public SesAyetIndirici(ISesKiraatSaglayici kiraat, SesOnbellek onbellek, Func<int, int> sureAyetSayisi)
    {
        _kiraat = kiraat;
        _onbellek = onbellek;
        _sureAyetSayisi = sureAyetSayisi;
        _urller = [];
    }

    public async Task IndirAsync(int sureNo, int ayetNo, CancellationToken ct)
    {
        // The list is fetched again only when the surah changes, so consecutive verses of one
        // surah cost one provider call.
        if (_sure != sureNo)
        {
            _urller = await _kiraat.SureSesleriAsync(sureNo, _sureAyetSayisi(sureNo), ct);
            _sure = sureNo;
        }

        // A verse number missing from the provider's list becomes a SesIndirmeException rather
        // than a null reference.
        var hedef = _urller.FirstOrDefault(a => a.AyetNo == ayetNo)
            ?? throw new SesIndirmeException($"Sûre {sureNo} âyet {ayetNo} için ses adresi yok.", null);
        await _onbellek.YerelYolAsync(sureNo, ayetNo, hedef.Url, ct);
    }
}
