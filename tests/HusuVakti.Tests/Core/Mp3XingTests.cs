/*
 * Exercises Mp3XingYamasi, which writes a Xing header frame into an MP3 file, using files
 * assembled from synthetic frames. Each test uses Dosya to join byte arrays (an optional ID3 tag,
 * frames from Kare, a zero tail) into one file. It then checks YamaGerekli and the result of
 * Yamala, and compares the file bytes before and after. BE reads the big-endian fields of the
 * written tag.
 */
using System.Buffers.Binary;
using HusuVakti.Core.Kuran;

namespace HusuVakti.Tests;

public class Mp3XingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose removes it with everything in
    /// it.
    /// </summary>
    private readonly DirectoryInfo _klasor = Directory.CreateTempSubdirectory("hv-mp3-");

    public void Dispose() => _klasor.Delete(recursive: true);

    // 0xFF 0xFB 0x90 0x64: MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, joint stereo → 417 bytes (418 with padding, 0x92).
    // 0xFF 0xF3 0x90: MPEG-2 Layer III, 80 kbit/s, 22.05 kHz → 261 bytes.
    private static byte[] Kare(int uzunluk, byte b1 = 0xFB, byte b2 = 0x90)
    {
        // Only the four header bytes are set and the body stays zero, so a caller can write a tag
        // into it, as the stale-tag test does at offset 36.
        var kare = new byte[uzunluk];
        (kare[0], kare[1], kare[2], kare[3]) = ((byte)0xFF, b1, b2, (byte)0x64);
        return kare;
    }

    private string Dosya(params byte[][] parcalar)
    {
        // Every call writes the same file name, so a second call in one test replaces the first
        // file.
        var yol = Path.Combine(_klasor.FullName, "ses.mp3");
        File.WriteAllBytes(yol, [.. parcalar.SelectMany(p => p)]);
        return yol;
    }

    private static uint BE(ReadOnlySpan<byte> b, int i) => BinaryPrimitives.ReadUInt32BigEndian(b[i..]);

    [Fact]
    public void Patch_NoXing_PrefixFrameAdded_SecondRunLeavesFile()
    {
        // A 15-byte ID3v2 tag: "ID3", version 3.0, no flags, syncsafe size 0,0,0,5, then five body
        // bytes.
        byte[] id3 = [(byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 5, 1, 2, 3, 4, 5];
        var yol = Dosya([id3, .. Enumerable.Repeat(Kare(417), 100)]);
        var onceki = File.ReadAllBytes(yol);
        Assert.True(Mp3XingYamasi.YamaGerekli(yol));
        Assert.Equal(Mp3YamaSonucu.OnEkEklendi, Mp3XingYamasi.Yamala(yol));

        var yeni = File.ReadAllBytes(yol);
        // Exactly one 417-byte frame is inserted, right after the tag.
        Assert.Equal(onceki.Length + 417, yeni.Length);
        Assert.Equal(id3, yeni[..15]);
        // The audio frames follow the new frame unchanged, shifted by 417 bytes.
        Assert.Equal(onceki[15..], yeni[(15 + 417)..]);
        var xing = yeni.AsSpan(15, 417);
        Assert.Equal("Xing"u8.ToArray(), xing[36..40].ToArray());
        // Flags 0xF mark frames, bytes, TOC and quality as present. The frame count of 100 covers
        // only the audio frames, while the byte count 101·417 = 42117 also includes the tag frame
        // but not the ID3 tag.
        Assert.Equal((0xFu, 100u, 101u * 417), (BE(xing, 40), BE(xing, 44), BE(xing, 48)));
        // Table: position of the frame at each percent, in 256ths of the total: (k+1)·256/101.
        Assert.Equal([2, 129, 253], new int[] { xing[52], xing[52 + 50], xing[52 + 99] });

        // A second run finds the tag correct, leaves the file byte-for-byte the same and reports
        // ZatenTamam.
        Assert.False(Mp3XingYamasi.YamaGerekli(yol));
        Assert.Equal(Mp3YamaSonucu.ZatenTamam, Mp3XingYamasi.Yamala(yol));
        Assert.Equal(yeni, File.ReadAllBytes(yol));
    }

    [Theory]
    [InlineData("Info")]
    [InlineData("Xing")]
    public void Patch_StaleTag_RewrittenInPlace(string ad)
    {
        var etiket = Kare(418, b2: 0x92);
        System.Text.Encoding.ASCII.GetBytes(ad).CopyTo(etiket, 36);
        // Byte 43 is the low byte of the flags field, so the tag claims flags 7 but holds zero
        // counts, which disagree with the 10 frames that follow.
        etiket[43] = 7;
        var yol = Dosya([etiket, .. Enumerable.Repeat(Kare(418, b2: 0x92), 10)]);
        var uzunluk = new FileInfo(yol).Length;
        Assert.True(Mp3XingYamasi.YamaGerekli(yol));
        Assert.Equal(Mp3YamaSonucu.Yamalandi, Mp3XingYamasi.Yamala(yol));

        var yeni = File.ReadAllBytes(yol);
        Assert.Equal(uzunluk, yeni.Length);
        Assert.Equal("Xing"u8.ToArray(), yeni[36..40]);
        // The tag is renamed to "Xing" and records the 10 audio frames and 11·418 = 4598 bytes,
        // with no change to the file length.
        Assert.Equal((10u, 11u * 418), (BE(yeni, 44), BE(yeni, 48)));
        Assert.False(Mp3XingYamasi.YamaGerekli(yol));
    }

    [Theory]
    [InlineData(1, 417, 0xFB, 0)]
    [InlineData(10, 261, 0xF3, 0)]
    [InlineData(10, 417, 0xFB, 5000)]
    public void Patch_UnpatchableFile_InvalidAndUntouched(int kareSayisi, int uzunluk, byte b1, int kuyruk)
    {
        // The cases are a lone frame, MPEG-2 frames (0xF3) and 10 frames followed by 5000 zero
        // bytes; each returns Gecersiz and leaves the bytes untouched.
        var yol = Dosya([.. Enumerable.Repeat(Kare(uzunluk, b1), kareSayisi), new byte[kuyruk]]);
        var onceki = File.ReadAllBytes(yol);
        Assert.Equal(Mp3YamaSonucu.Gecersiz, Mp3XingYamasi.Yamala(yol));
        Assert.Equal(onceki, File.ReadAllBytes(yol));
    }
}
