// Stand-in for CommunityToolkit.Maui's MediaElement, which is not served here; it plays nothing aloud.
namespace CommunityToolkit.Maui.Views;

/// <summary>The length of a constant-bitrate MP3, read from its first frame header.</summary>
static class Mp3Length
{
    static readonly int[] Mpeg1Layer3 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    static readonly int[] Mpeg2Layer3 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    /// <returns>The length, or null when no MPEG Layer III frame is found.</returns>
    public static TimeSpan? Read(string path)
    {
        using var file = File.OpenRead(path);
        long length = file.Length;
        long start = 0;

        // An ID3v2 tag: "ID3", version (2), flags (1), a 4-byte syncsafe size, then the tag body.
        var header = new byte[10];
        if (file.Read(header, 0, 10) == 10 && header[0] == 'I' && header[1] == 'D' && header[2] == '3')
        {
            int size = (header[6] & 0x7F) << 21 | (header[7] & 0x7F) << 14 | (header[8] & 0x7F) << 7 | (header[9] & 0x7F);
            start = 10 + size + ((header[5] & 0x10) != 0 ? 10 : 0); // a footer adds 10 more bytes
        }

        // The first frame header: 11 sync bits, then version, layer III, and valid bitrate and rate indexes.
        file.Position = Math.Min(start, length);
        var buffer = new byte[64 * 1024];
        int read = file.Read(buffer, 0, buffer.Length);
        for (int i = 0; i + 3 < read; i++)
        {
            if (buffer[i] != 0xFF || (buffer[i + 1] & 0xE0) != 0xE0) continue;
            int version = (buffer[i + 1] >> 3) & 3; // 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5
            int layer = (buffer[i + 1] >> 1) & 3;   // 1 = Layer III
            int bitrateIndex = buffer[i + 2] >> 4;
            int rateIndex = (buffer[i + 2] >> 2) & 3;
            if (version == 1 || layer != 1 || bitrateIndex is 0 or 15 || rateIndex == 3) continue;

            int kbps = (version == 3 ? Mpeg1Layer3 : Mpeg2Layer3)[bitrateIndex];
            long audioStart = start + i;
            long audioEnd = length;
            if (length - 128 >= audioStart)
            {
                // An ID3v1 trailer: the last 128 bytes begin with "TAG".
                file.Position = length - 128;
                var tag = new byte[3];
                if (file.Read(tag, 0, 3) == 3 && tag[0] == 'T' && tag[1] == 'A' && tag[2] == 'G') audioEnd -= 128;
            }
            return TimeSpan.FromSeconds((audioEnd - audioStart) * 8.0 / (kbps * 1000.0));
        }
        return null;
    }
}
