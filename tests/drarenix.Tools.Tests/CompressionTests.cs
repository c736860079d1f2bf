/*
 * Checks the two forms CompressionLib offers. The string form is base64 text whose decoded bytes
 * start with a 4-byte length prefix, and it is what the game's highscore table is stored as. The
 * byte form is plain gzip that any GZipStream can read, in both sync and async variants.
 */
using System.IO.Compression;
using System.Text;

namespace drarenix.Tools.Tests;

/// <summary>CompressionLib: the string form the game stores its HIGHSCORES in, and the gzip byte form.</summary>
public class CompressionTests
{
    [Fact]
    public void Highscore_string_round_trips_behind_its_utf8_length_prefix()
    {
        // The game's table as ScoreEntry.SaveScores builds it: "difficulty score|name~" per entry.
        string scores = "1 4200|Jörg~0 1300|Anna~";

        // The stored text is base64 of the packed bytes.
        string stored = CompressionLib.CompressString(scores);

        byte[] raw = Convert.FromBase64String(stored);
        // The first four bytes hold the UTF-8 byte count of the input, not its character count.
        // This string has 24 characters but 25 bytes, because ö takes two bytes, so the prefix
        // must read 25. BitConverter reads the bytes in the machine's byte order.
        Assert.Equal(Encoding.UTF8.GetByteCount(scores), BitConverter.ToInt32(raw, 0));
        Assert.Equal(scores, CompressionLib.DecompressString(stored));
        // An empty string maps to an empty string in both directions.
        Assert.Equal("", CompressionLib.CompressString(""));
        Assert.Equal("", CompressionLib.DecompressString(""));
    }

    [Fact]
    public async Task Byte_form_is_plain_gzip_sync_and_async()
    {
        // 200 copies of the 7-byte word give 1400 very repetitive bytes, so the packed form is
        // sure to be shorter.
        byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("bubble ", 200)));

        byte[] packed = CompressionLib.Compress(data);
        byte[] packedAsync = await CompressionLib.CompressAsync(data);

        Assert.True(packed.Length < data.Length);
        // Unpacking with the framework's own GZipStream shows the output is standard gzip.
        using (var gzip = new GZipStream(new MemoryStream(packedAsync), CompressionMode.Decompress))
        using (var plain = new MemoryStream())
        {
            gzip.CopyTo(plain);
            Assert.Equal(data, plain.ToArray());
        }
        // The sync and async variants are crossed, so each can read what the other wrote.
        Assert.Equal(data, CompressionLib.Decompress(packedAsync));
        Assert.Equal(data, await CompressionLib.DecompressAsync(packed));
    }
}
