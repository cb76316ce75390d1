/*
 * Tests the prepared dhikr catalogue, from reading its JSON to adding entries to the user's store.
 * HazirZikirKatalogu.Oku parses versioned JSON in which each name is a reference into a record
 * field. Coz resolves those references through a reader callback and sorts the entries into
 * dhikrs, tesbihats, singles and dropped keys. HazirZikirIslemleri then copies chosen entries into
 * a ZikirDeposuVerisi and reuses anything already added under the same prepared key.
 */
using HusuVakti.Core.Zikir;

namespace HusuVakti.Tests;

public class HazirZikirTests
{
    /// <summary>
    /// Record texts by record number. Record 3's leading space and record 4's 150 characters are
    /// there to get entries dropped.
    /// </summary>
    private static readonly Dictionary<int, string> Kayitlar = new()
    {
        [1] = "Sübhanallahi ve bihamdihi",
        [2] = "Elhamdülillah",
        [3] = " Başı boşluklu",
        [4] = new string('a', 150),
    };

    // Gives the field's text as the app's reader does; an unknown record throws.
    private static string Oku(int kayit, string alan) => alan == "Arapca" ? "الحمد لله" : Kayitlar[kayit];

    /// <summary>
    /// Test JSON is written with single quotes and converted to double quotes before parsing.
    /// </summary>
    private static HazirZikirKatalogu Katalog(string json) => HazirZikirKatalogu.Oku(json.Replace('\'', '"'));

    [Fact]
    public void Resolve_CutsNamesFromReader_BuildsTesbihatsAndSingles()
    {
        var katalog = Katalog("""
            {'surum':1,
             'zikirler':[
              {'anahtar':'subhan','ad':{'kayit':1,'alan':'Turkce','bas':0,'uzunluk':11},'kisaltildi':true,'duaId':1,'hedef':33},
              {'anahtar':'hamd','ad':{'kayit':2,'alan':'Turkce'},'duaId':2,'hedef':33,'ayet':{'sure':1,'ayet':2}},
              {'anahtar':'arapca','ad':{'kayit':2,'alan':'Arapca'},'duaId':2,'hedef':100}],
             'tesbihatlar':[{'anahtar':'namaz','adimlar':[{'zikir':'subhan','hedef':33},{'zikir':'hamd','hedef':34}]}]}
            """);
        // Each referenced record is listed once, so record 2 appears once although two names use
        // it.
        Assert.Equal([1, 2], katalog.GerekenKayitlar());

        // bas 0 and uzunluk 11 cut "Sübhanallah" out of record 1, and kisaltildi adds an ellipsis.
        // The Arapca field takes its text from the reader's Arabic branch.
        var secenekler = katalog.Coz(Oku);
        Assert.Equal(["Sübhanallah…", "Elhamdülillah", "الحمد لله"], secenekler.Zikirler.Select(z => z.Ad));
        Assert.Equal(new HazirAyet(1, 2), secenekler.Zikirler[1].Ayet);
        // "arapca" is the only dhikr not used by any tesbihat, so it alone counts as a single.
        Assert.Equal("arapca", Assert.Single(secenekler.Tekliler).Anahtar);
        var tesbihat = Assert.Single(secenekler.Tesbihatlar);
        // Tesbihat steps point to the resolved dhikr objects and carry the step's own targets, 33
        // and 34.
        Assert.Equal([(secenekler.Zikirler[0], 33), (secenekler.Zikirler[1], 34)], tesbihat.Adimlar.Select(a => (a.Zikir, a.Hedef)));
        Assert.Empty(secenekler.Dusenler);
    }

    /// <summary>
    /// Each case rejects the whole catalogue: version 2, a null dhikr list, a dhikr with no name
    /// reference, a blank key, a step with no dhikr, or truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("{'surum':2,'zikirler':[],'tesbihatlar':[]}")]
    [InlineData("{'surum':1,'zikirler':null}")]
    [InlineData("{'surum':1,'zikirler':[{'anahtar':'a','hedef':1}]}")]
    [InlineData("{'surum':1,'zikirler':[{'anahtar':' ','ad':{'kayit':1,'alan':'Turkce'}}]}")]
    [InlineData("{'surum':1,'tesbihatlar':[{'anahtar':'t','adimlar':[{'hedef':33}]}]}")]
    [InlineData("{'surum':1,")]
    public void Read_UnsupportedVersionOrMissingField_Throws(string json)
        => Assert.Throws<InvalidDataException>(() => Katalog(json));

    [Fact]
    public void Resolve_InvalidEntriesDropped_OthersKept()
    {
        // The second "iyi" repeats a key. The other dhikrs fail on a zero target, an unknown
        // record 99, a name with a leading space, a cut running past the 13-character text, an
        // over-long abbreviated name, an unknown field, and a verse in sura 115.
        var katalog = Katalog("""
            {'surum':1,
             'zikirler':[
              {'anahtar':'iyi','ad':{'kayit':2,'alan':'Turkce'},'hedef':33},
              {'anahtar':'iyi','ad':{'kayit':1,'alan':'Turkce'},'hedef':33},
              {'anahtar':'hedefsiz','ad':{'kayit':2,'alan':'Turkce'},'hedef':0},
              {'anahtar':'kayitsiz','ad':{'kayit':99,'alan':'Turkce'},'hedef':1},
              {'anahtar':'bosluklu','ad':{'kayit':3,'alan':'Turkce'},'hedef':1},
              {'anahtar':'tasan','ad':{'kayit':2,'alan':'Turkce','bas':5,'uzunluk':50},'hedef':1},
              {'anahtar':'uzun','ad':{'kayit':4,'alan':'Turkce'},'kisaltildi':true,'hedef':1},
              {'anahtar':'latin','ad':{'kayit':2,'alan':'Latin'},'hedef':1},
              {'anahtar':'ayetsiz','ad':{'kayit':2,'alan':'Turkce'},'hedef':1,'ayet':{'sure':115,'ayet':1}}],
             'tesbihatlar':[
              {'anahtar':'bilinmeyen','adimlar':[{'zikir':'iyi','hedef':33},{'zikir':'yok','hedef':33}]},
              {'anahtar':'dusene','adimlar':[{'zikir':'hedefsiz','hedef':33}]},
              {'anahtar':'adimsiz','adimlar':[]},
              {'anahtar':'adimHedefi','adimlar':[{'zikir':'iyi','hedef':0}]}]}
            """);
        // Resolution does not throw; bad entries are collected instead of failing the whole
        // catalogue.
        var secenekler = katalog.Coz(Oku);

        // The first "iyi" survives. Dropped keys are listed dhikrs first, then tesbihats, in
        // catalogue order. The tesbihats fail on an unknown dhikr, a dropped dhikr, no steps, or a
        // step target of 0.
        Assert.Equal("Elhamdülillah", Assert.Single(secenekler.Zikirler).Ad);
        Assert.Equal(
            ["iyi", "hedefsiz", "kayitsiz", "bosluklu", "tasan", "uzun", "latin", "ayetsiz", "bilinmeyen", "dusene", "adimsiz", "adimHedefi"],
            secenekler.Dusenler);
        // A dhikr named in a dropped tesbihat is not a single either.
        Assert.Empty(secenekler.Tekliler);
        Assert.Empty(secenekler.Tesbihatlar);
    }

    [Fact]
    public void Add_PreparedDhikrAndTesbihat_AddedOnce()
    {
        // Adding the same prepared dhikr or tesbihat again returns the stored object, even when
        // the second tesbihat call passes a different name.
        var veri = new ZikirDeposuVerisi();
        var subhan = new HazirZikir("subhan", "Sübhanallah", 1, 33, null);
        var hamd = new HazirZikir("hamd", "Elhamdülillah", 2, 33, null);
        var hazir = new HazirTesbihat("namaz", [new(subhan, 33), new(hamd, 33), new(subhan, 10)]);

        var zikir = HazirZikirIslemleri.ZikirEkle(veri, subhan, DateTimeOffset.UnixEpoch);
        Assert.Same(zikir, HazirZikirIslemleri.ZikirEkle(veri, subhan, DateTimeOffset.UnixEpoch));
        // The name is trimmed. The tesbihat adds the missing "hamd" dhikr and reuses "subhan" for
        // both of its steps.
        var tesbihat = HazirZikirIslemleri.TesbihatEkle(veri, hazir, " Namaz sonrası ", DateTimeOffset.UnixEpoch);
        Assert.Same(tesbihat, HazirZikirIslemleri.TesbihatEkle(veri, hazir, "", DateTimeOffset.UnixEpoch));

        // Dhikrs get consecutive Sira values from 0 and keep their DuaId.
        Assert.Equal([("subhan", 0, 1), ("hamd", 1, 2)], veri.Zikirler.Select(z => (z.HazirAnahtar, z.Sira, z.DuaId ?? 0)));
        Assert.Equal([zikir.Id, veri.Zikirler[1].Id, zikir.Id], tesbihat.Adimlar.Select(a => a.ZikirId));
        Assert.Equal(("Namaz sonrası", "namaz"), (tesbihat.Ad, tesbihat.HazirAnahtar));
        Assert.Single(veri.Tesbihatlar);
    }

    [Theory]
    [InlineData(" ", 33)]
    [InlineData("Ad", 0)]
    public void Add_InvalidTesbihat_AddsNothing(string ad, int hedef)
    {
        var veri = new ZikirDeposuVerisi();
        var hazir = new HazirTesbihat("t", [new(new HazirZikir("a", "A", 1, 33, null), 33), new(new HazirZikir("b", "B", 2, 33, null), hedef)]);
        // A blank name or a step target of 0 throws. The store stays empty, so the dhikrs the
        // tesbihat would need are not added either.
        Assert.Throws<ArgumentException>(() => HazirZikirIslemleri.TesbihatEkle(veri, hazir, ad, DateTimeOffset.UnixEpoch));
        Assert.Empty(veri.Zikirler);
        Assert.Empty(veri.Tesbihatlar);
    }
}
