/*
 * Content provider that returns null for every random verse, hadith and prayer request.
 */
using HusuVakti.Core.Abstractions;
using HusuVakti.Core.Models;

namespace HusuVakti.Core.Icerik;

public sealed class BosIcerikSaglayici : IIcerikSaglayici
{
    public IcerikModeli? RastgeleAyet() => null;
    public IcerikModeli? RastgeleHadis() => null;
    public IcerikModeli? RastgeleDua() => null;
}
