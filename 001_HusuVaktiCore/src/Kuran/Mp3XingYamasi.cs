/*
 * Makes MP3 files seekable by giving them a complete Xing tag whose 100-entry table maps playback
 * percentage to byte position. YamaGerekli reads only the first audio frame and checks its tag.
 * Yamala first scans every frame with CerceveleriTara. If a Xing or Info frame with a full table
 * already exists, it is rewritten in place at the same size. Otherwise, for MPEG-1 only, a new
 * frame is built and inserted before the audio through a temporary file that then replaces the
 * original. Both methods skip a leading ID3v2 tag before looking for frames.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace HusuVakti.Core.Kuran;

/// <summary>
/// Kur'an MP3 dosyalarına Xing (VBR) başlığı yazarak oynatıcının zaman–bayt tablosuyla
/// doğru arama yapabilmesini sağlar. Dosyada tam bir Xing/Info çerçevesi varsa yerinde
/// güncellenir; yoksa MPEG-1 Layer III dosyalarda ilk ses çerçevesinin önüne yeni bir
/// Xing çerçevesi eklenir.
/// </summary>
public static class Mp3XingYamasi
{
    /// <summary>
    /// Bits of the Xing flags word that say whether the frame count, byte count, seek table and
    /// quality fields are present.
    /// </summary>
    const int BayrakCerceve = 1, BayrakBayt = 2, BayrakTablo = 4, BayrakKalite = 8;
    const int TamXingBayraklari = BayrakCerceve | BayrakBayt | BayrakTablo;
    const int TabloBoyu = 100;
    /// <summary>
    /// 64 KiB; this is both the stream buffer size and how far ahead the scan searches for the next
    /// frame sync.
    /// </summary>
    const int AramaPenceresi = 1 << 16;
    /// <summary>
    /// Bytes allowed after the last frame, such as a trailing tag; EslesmeAra also uses it as its
    /// read chunk size.
    /// </summary>
    const int KuyrukToleransi = 4096;

    // MPEG-1 Layer III kbps: index 0 serbest, 15 geçersiz
    static readonly int[] Mpeg1L3 =
        { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    // MPEG-2 / 2.5 Layer III
    static readonly int[] Mpeg2L3 =
        { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };

    /// <summary>
    /// EtiketKonumu is where a Xing tag would start inside the frame: the 4-byte header plus the
    /// side-info length. OrnekSayisi is samples per frame.
    /// </summary>
    internal readonly record struct Baslik(bool Mpeg1, int OrnekHizi, int Uzunluk,
        int EtiketKonumu, int OrnekSayisi);

    /// <summary>Çerçeve boyu + yan bilgi konumu + örnek sayısı; geçersizse null.</summary>
    internal static Baslik? Coz(ReadOnlySpan<byte> h)
    {
        // Needs the 0xFF byte plus the top three bits of the next byte, which together form the
        // 11-bit frame sync.
        if (h.Length < 4 || h[0] != 255 || (h[1] & 0xE0) != 0xE0) return null;
        int surumKod = (h[1] >> 3) & 3, katman = (h[1] >> 1) & 3;
        // Version code 1 is reserved, and layer code 1 means Layer III; every other layer is
        // rejected.
        if (surumKod == 1 || katman != 1) return null; // rezerve sürüm; Layer III dışı
        bool mpeg1 = surumKod == 3;
        int bitHiziKod = (h[2] >> 4) & 15, ornekKod = (h[2] >> 2) & 3;
        // Bitrate index 0 (free format) and 15 are rejected because a frame length can't be
        // derived from them. Sample rate code 3 is reserved.
        if (bitHiziKod == 0 || bitHiziKod == 15 || ornekKod == 3) return null;

        int[] ornekHizlari = surumKod == 3 ? new[] { 44100, 48000, 32000 }
                         : surumKod == 2 ? new[] { 22050, 24000, 16000 }
                         :                  new[] { 11025, 12000, 8000 };
        int ornekHizi = ornekHizlari[ornekKod];
        int kbps = (mpeg1 ? Mpeg1L3 : Mpeg2L3)[bitHiziKod];
        int pad = (h[2] >> 1) & 1;
        // Example: MPEG-1 at 128 kbps and 44100 Hz gives 144*128000/44100 = 417 after integer
        // division, plus 1 if the padding bit is set.
        int uzunluk = ((mpeg1 ? 144 : 72) * kbps * 1000) / ornekHizi + pad;

        bool tekKanal = ((h[3] >> 6) & 3) == 3;
        // Side-info size depends on version and on whether the channel mode is mono (mode 3).
        int yanBilgiBoyu = mpeg1 ? (tekKanal ? 17 : 32) : (tekKanal ? 9 : 17);
        return new Baslik(mpeg1, ornekHizi, uzunluk, 4 + yanBilgiBoyu, mpeg1 ? 1152 : 576);
    }

    /// <summary>
    /// İlk çerçevede çerçeve, bayt ve tablo alanlarını içeren bir Xing başlığı yoksa ya da
    /// başlıktaki bayt sayısı dosyanın kalanıyla tutmuyorsa yama gerekir.
    /// </summary>
    public static bool YamaGerekli(string yol)
    {
        // FileShare.ReadWrite lets the check run while another handle has the file open.
        using var s = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long bas = Id3v2Boyu(s);
        Cerceve? ilk = IlkCerceveyiBul(s, bas);
        // With no frame found there is nothing to patch, so the file is reported as not needing
        // it.
        if (ilk is not { } c) return false;

        var ilkBayt = new byte[2048];
        s.Position = c.Konum;
        var okunan = s.ReadAtLeast(ilkBayt, ilkBayt.Length, throwOnEndOfStream: false);
        // The null-forgiving operator holds because the scan only records positions whose header
        // Coz accepted.
        var baslik = Coz(ilkBayt.AsSpan(0, 4))!.Value;
        int e = baslik.EtiketKonumu;
        // A frame too short to hold the tag, frames and bytes fields counts as missing its tag. An
        // "Info" tag also needs patching, since only "Xing" passes here.
        if (okunan < e + 16) return true;
        if (ilkBayt[e] != 'X' || ilkBayt[e + 1] != 'i' || ilkBayt[e + 2] != 'n' || ilkBayt[e + 3] != 'g')
            return true;
        if ((OkuBE(ilkBayt, e + 4) & TamXingBayraklari) != TamXingBayraklari) return true;

        // Xing bayt sayısı dosyanın kalanıyla tutmalı.
        long kuyruk = s.Length - c.Konum - OkuBE(ilkBayt, e + 12);
        // The byte field counts from the first frame. So up to 4096 bytes of trailing data are
        // allowed, but a count larger than the file is not.
        return kuyruk < 0 || kuyruk > KuyrukToleransi;
    }

    public static Mp3YamaSonucu Yamala(string yol)
    {
        List<Cerceve> cerceveler;
        long uzunluk;
        byte[] kopyalanan;
        Baslik baslik;
        // All reads happen inside this block, and the handle is closed before any write below
        // reopens the file.
        using (var g = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, AramaPenceresi))
        {
            long bas = Id3v2Boyu(g);
            uzunluk = g.Length;

            // Tüm çerçeveler taranır; son çerçeveden sonra en fazla kuyruk toleransı kadar bayt kalabilir.
            cerceveler = CerceveleriTara(g, bas);
            // One frame can't carry both a tag and audio. Too much data after the last frame means
            // the scan stopped early.
            if (cerceveler.Count < 2 || uzunluk - cerceveler[^1].Son > KuyrukToleransi) return Mp3YamaSonucu.Gecersiz;
            // The first frame is copied whole so it can be checked as a tag frame and edited byte
            // by byte.
            kopyalanan = new byte[cerceveler[0].Uzunluk];
            g.Position = cerceveler[0].Konum;
            g.ReadExactly(kopyalanan);

            baslik = Coz(kopyalanan)!.Value;
        }
        long veriBasi = cerceveler[0].Konum;
        // The byte count covers everything from the first frame, including the tag frame itself,
        // up to the end of the last frame.
        long veriBayti = cerceveler[^1].Son - veriBasi;

        // Dosyada tam bir Xing/Info çerçevesi varsa yerinde güncellenir.
        int e = baslik.EtiketKonumu;
        bool xingSeklinde = kopyalanan.Length >= e + 8
            && (((kopyalanan[e] == 'X' && kopyalanan[e + 1] == 'i' && kopyalanan[e + 2] == 'n' && kopyalanan[e + 3] == 'g')
                || (kopyalanan[e] == 'I' && kopyalanan[e + 1] == 'n' && kopyalanan[e + 2] == 'f' && kopyalanan[e + 3] == 'o')));
        uint bayrak = xingSeklinde ? OkuBE(kopyalanan, e + 4) : 0;
        // Only a tag that already reserves frame, byte and table fields can be rewritten in place,
        // because the in-place path keeps the frame size unchanged.
        bool tamXing = (bayrak & TamXingBayraklari) == TamXingBayraklari;

        if (xingSeklinde && tamXing && kopyalanan.Length >= e + 16 + TabloBoyu)
        {
            var yeni = (byte[])kopyalanan.Clone();
            "Xing"u8.CopyTo(yeni.AsSpan(e));
            // Frame 0 is the tag frame itself, so it is left out of the frame count. It is also
            // skipped by the table, which starts from index 1.
            YazBE(yeni, e + 8, (uint)(cerceveler.Count - 1));
            YazBE(yeni, e + 12, (uint)veriBayti);
            TabloHesapla(cerceveler, 1, veriBasi, 0, veriBayti).CopyTo(yeni, e + 16);
            // Gets both arrays: the old one to check the existing CRC, and the new one to receive
            // the updated length and CRC.
            LameUzunlugunuGuncelle(kopyalanan, yeni, e, bayrak, veriBayti);
            // Identical bytes mean the file already matches the scan, so nothing is written.
            if (yeni.AsSpan().SequenceEqual(kopyalanan)) return Mp3YamaSonucu.ZatenTamam;

            using var yazici = new FileStream(yol, FileMode.Open, FileAccess.Write, FileShare.Read);
            yazici.Position = veriBasi;
            // Same length as the original frame, so the file size and all later offsets stay the
            // same.
            yazici.Write(yeni);
            yazici.Flush(flushToDisk: true);
            return Mp3YamaSonucu.Yamalandi;
        }
        // The in-place path also takes MPEG-2 tags, but a new frame is only built for MPEG-1 Layer
        // III.
        if (!baslik.Mpeg1) return Mp3YamaSonucu.Gecersiz; // yeni çerçeve yalnız MPEG-1 Layer III için kurulur
        var kare = XingCercevesiKur(baslik.OrnekHizi, cerceveler, veriBasi, veriBayti);

        string gecici = yol + ".xing";
        try
        {
            using (var giris = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read, AramaPenceresi))
            using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None, AramaPenceresi))
            {
                // Copies any leading ID3v2 tag and junk unchanged, so the new frame lands exactly
                // where the audio began.
                KopyalaAralik(giris, cikis, 0, veriBasi);
                cikis.Write(kare);
                giris.Position = veriBasi;
                giris.CopyTo(cikis);
                cikis.Flush(flushToDisk: true);
                // The output must be exactly the original plus the inserted frame. If a short copy
                // happens, the original is left untouched.
                if (cikis.Length != uzunluk + kare.Length) return Mp3YamaSonucu.Gecersiz;
            }
            // The original is only replaced after the full copy has been flushed to disk.
            File.Move(gecici, yol, overwrite: true);
            return Mp3YamaSonucu.OnEkEklendi;
        }
        finally { try { File.Delete(gecici); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>Xing içerik tablosu: her yüzde noktasına denk gelen çerçevenin konumu, toplam baytın 256'da biri cinsinden.</summary>
    internal static byte[] TabloHesapla(IReadOnlyList<Cerceve> cerceveler, int ilkSes,
        long bastan, int onEk, long veriBayti)
    {
        // onEk is the size of any frame placed before the scanned data. It shifts every position
        // and the total by that amount.
        long toplam = onEk + veriBayti;
        int n = cerceveler.Count - ilkSes;
        var tablo = new byte[TabloBoyu];
        for (int nokta = 0; nokta < TabloBoyu; nokta++)
        {
            // Example: with n = 1000 audio frames, point 50 picks frame 50*1000/100 + ilkSes. If
            // that frame sits 5,000,000 bytes into a 10,000,000-byte total, the entry is 128.
            var hedef = cerceveler[(int)((long)nokta * n / TabloBoyu) + ilkSes];
            long konum = onEk + (hedef.Konum - bastan);
            tablo[nokta] = (byte)Math.Min(255, (konum * 256) / toplam);
        }
        return tablo;
    }

    /// <summary>
    /// Xing başlığının ardında CRC-16'sı doğru bir LAME etiketi varsa etiketteki müzik
    /// uzunluğunu yeni bayt sayısıyla günceller ve CRC'yi yeniden hesaplar.
    /// </summary>
    static void LameUzunlugunuGuncelle(byte[] eski, byte[] yeni, int e, uint bayrak, long veriBayti)
    {
        // The LAME block follows the Xing fields present, so its offset is 8 plus 4, 4, 100 and 4
        // for each flagged field.
        int etiket = e + 8 + (((bayrak & BayrakCerceve) != 0) ? 4 : 0) + (((bayrak & BayrakBayt) != 0) ? 4 : 0)
                 + (((bayrak & BayrakTablo) != 0) ? TabloBoyu : 0) + (((bayrak & BayrakKalite) != 0) ? 4 : 0);
        int krcKonumu = etiket + 34; // LAME etiketinde CRC-16 konumu
        if (eski.Length < krcKonumu + 2) return;
        int eskiKrc = (eski[krcKonumu] << 8) | eski[krcKonumu + 1];
        // A CRC mismatch means the bytes aren't treated as a LAME block, so they are left as they
        // are.
        if (Crc16(eski.AsSpan(0, krcKonumu)) != eskiKrc) return;
        YazBE(yeni, etiket + 28, (uint)veriBayti);
        // The CRC covers every frame byte before it, so it is computed only after the length field
        // has been written.
        int krc = Crc16(yeni.AsSpan(0, krcKonumu));
        yeni[krcKonumu] = (byte)(krc >> 8);
        yeni[krcKonumu + 1] = (byte)krc;
    }

    /// <summary>LAME CRC-16: 0x8005 polinomunun yansıtılmış hâli (0xA001), başlangıç değeri 0.</summary>
    internal static int Crc16(ReadOnlySpan<byte> veri)
    {
        int krc = 0;
        foreach (byte b in veri)
        {
            // Each input byte goes into the low end, and the register is shifted right once per
            // bit.
            krc ^= b;
            for (int i = 0; i < 8; i++)
                krc = (krc & 1) != 0 ? (krc >> 1) ^ 0xA001 : krc >> 1;
        }
        return krc;
    }

    static byte[] XingCercevesiKur(int ornekHizi, IReadOnlyList<Cerceve> cerceveler, long bastan, long veriBayti)
    {
        // Any rate other than 44100 or 48000 uses sample-rate index 2, so the header and frame
        // length assume the remaining MPEG-1 rate.
        int ornekKod =
              ornekHizi == 44100 ? 0
            : ornekHizi == 48000 ? 1
            :                      2;
        // A 128 kbps frame with no padding; at 44100 Hz this is 417 bytes.
        int boy = 144 * 128 * 1000 / ornekHizi;
        var kare = new byte[boy];
        // MPEG-1 Layer III, 128 kbps, joint stereo çerçeve başlığı
        kare[0] = 0xFF; kare[1] = 0xFB; kare[2] = (byte)(0x90 | (ornekKod << 2)); kare[3] = 0x40;
        "Xing"u8.CopyTo(kare.AsSpan(36));
        YazBE(kare, 40, BayrakCerceve | BayrakBayt | BayrakTablo | BayrakKalite);
        YazBE(kare, 44, (uint)cerceveler.Count); // çerçeve sayısı
        // The byte count includes the new frame, because the table below offsets every position by
        // boy.
        YazBE(kare, 48, (uint)(boy + veriBayti));
        TabloHesapla(cerceveler, 0, bastan, boy, veriBayti).CopyTo(kare, 52);
        return kare;
    }

    // ----- Çerçeve taraması -----

    internal readonly record struct Cerceve(long Konum, int Uzunluk)
    {
        /// <summary>
        /// Exclusive end; the next frame in the stream is expected to start here.
        /// </summary>
        public long Son => Konum + Uzunluk;
    }

    /// <summary>
    /// Çerçeveleri art arda yürütür; araya giren ID3v2 etiketlerini atlar, geçersiz bir bölgede
    /// bir sonraki geçerli çerçeve başlığını arar.
    /// </summary>
    internal static List<Cerceve> CerceveleriTara(Stream s, long bas, bool yalnizIlk = false)
    {
        var liste = new List<Cerceve>();
        long bitis = s.Length;
        var basi = new byte[10];
        long p = bas;
        while (p + 4 <= bitis)
        {
            s.Position = p;
            int n = s.ReadAtLeast(basi, basi.Length, throwOnEndOfStream: false);
            if (n < 4) break;
            // The first frame is accepted without the look-ahead check. Each later frame must be
            // followed by the end of the file, another header, or a TAG/ID3 marker.
            if (Coz(basi.AsSpan(0, 4)) is { } bk && p + bk.Uzunluk <= bitis && (liste.Count == 0 || AyniAkis(s, p, bk, bitis)))
            {
                liste.Add(new(p, bk.Uzunluk));
                // IlkCerceveyiBul only needs where audio starts, so it stops after the first
                // match.
                if (yalnizIlk) break;
                p += bk.Uzunluk;
                continue;
            }
            // An ID3v2 tag inside the stream is jumped over whole. This needs all 10 header bytes
            // to have been read.
            if (n == basi.Length && Id3v2EtiketBoyu(basi) is { } atla) { p += atla; continue; }
            // Before any frame has been found, the search gives up once it is more than 64 KiB
            // past the start.
            if (liste.Count == 0 && p - bas > AramaPenceresi) break;
            // Searches from p + 1 so the rejected position isn't found again.
            long q = EslesmeAra(s, p + 1, Math.Min(bitis, p + AramaPenceresi));
            if (q < 0) break;
            p = q;
        }
        return liste;
    }

    static Cerceve? IlkCerceveyiBul(Stream s, long bas)
    {
        var liste = CerceveleriTara(s, bas, true);
        return liste.Count > 0 ? liste[0] : null;
    }

    /// <summary>Çerçevenin ardından dosya bitiyor ya da geçerli bir çerçeve veya TAG/ID3 etiketi başlıyorsa çerçeve akışın parçası sayılır.</summary>
    static bool AyniAkis(Stream s, long konum, Baslik b, long uzunluk)
    {
        long sonraki = konum + b.Uzunluk;
        // A frame ending within four bytes of the file end is accepted, since there is nothing
        // left to check.
        if (sonraki + 4 > uzunluk) return true;
        var uc = new byte[4];
        s.Position = sonraki;
        return s.ReadAtLeast(uc, 4, throwOnEndOfStream: false) == 4
               && (Coz(uc) is not null
                   || uc[0] == 'T' && uc[1] == 'A' && uc[2] == 'G'
                   || uc[0] == 'I' && uc[1] == 'D' && uc[2] == '3');
    }

    static long EslesmeAra(Stream s, long bas, long son)
    {
        var kuyruk = new byte[KuyrukToleransi];
        long p = bas;
        while (p + 4 <= son)
        {
            s.Position = p;
            // Reads at most up to son, so a match is never reported beyond the search window.
            int n = s.Read(kuyruk, 0, (int)Math.Min(kuyruk.Length, son - p));
            if (n < 4) return -1;
            for (int i = 0; i + 4 <= n; i++)
                if (kuyruk[i] == 0xFF && Coz(kuyruk.AsSpan(i, 4)) is not null) return p + i;
            // Steps back three bytes so a 4-byte header split across two reads is still found.
            p += n - 3; // son üç bayt bir sonraki okumada yeniden denenir
        }
        return -1;
    }

    static long? Id3v2EtiketBoyu(ReadOnlySpan<byte> b)
    {
        // Bayrak 0x10: etiketin ardında 10 baytlık altbilgi var.
        if (b.Length < 10 || b[0] != 'I' || b[1] != 'D' || b[2] != '3'
            || b[3] == 255 || b[4] == 255 || ((b[6] | b[7] | b[8] | b[9]) & 0x80) != 0)
            return null;
        // The size is syncsafe, with 7 bits per byte. Example: 00 00 02 01 gives (2<<7)|1 = 257,
        // plus the 10-byte header makes 267.
        long boy = 10 + ((b[6] << 21) | (b[7] << 14) | (b[8] << 7) | b[9]);
        if ((b[5] & 0x10) != 0) boy += 10;
        return boy;
    }

    static long Id3v2Boyu(Stream s)
    {
        var b = new byte[10];
        s.Position = 0;
        if (s.ReadAtLeast(b, 10, throwOnEndOfStream: false) >= 10 && Id3v2EtiketBoyu(b) is { } t)
            return Math.Min(t, s.Length);
        return 0;
    }

    // ----- Yardımcılar -----

    static void KopyalaAralik(Stream giris, Stream cikis, long bas, long son)
    {
        giris.Position = bas;
        long kalan = son - bas;
        var tampon = new byte[AramaPenceresi];
        while (kalan > 0)
        {
            int n = giris.Read(tampon, 0, (int)Math.Min(tampon.Length, kalan));
            // A read that returns no bytes before the range is done would otherwise loop forever.
            if (n <= 0) throw new EndOfStreamException("İlk çerçeveden önceki bölüm kopyalanırken dosya bitti.");
            cikis.Write(tampon, 0, n);
            kalan -= n;
        }
    }

    static uint OkuBE(byte[] b, int i) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i));
    static void YazBE(byte[] b, int i, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(i), v);
    static void YazBE(byte[] b, int i, int v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(i), (uint)v);
}
