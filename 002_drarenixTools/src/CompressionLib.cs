/*
 * GZip helpers for strings and byte arrays. The string pair uses UTF-8 and Base64 with a 4-byte
 * length prefix that DecompressString skips without reading, so it only accepts CompressString
 * output. The byte-array methods write and read plain GZip data with no prefix, and their sync and
 * async variants use the same compression level.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace drarenix.Tools;

public static class CompressionLib
{
    public static string CompressString(string text)
    {
        if(string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(text);

        using var ms = new MemoryStream();
        // leaveOpen is true so ms outlives the GZip stream, which must be disposed first to flush
        // the final compressed block.
        using(var gzip = new GZipStream(ms, CompressionMode.Compress, true))
        {
            gzip.Write(inputBytes, 0, inputBytes.Length);
        }

        ms.Position = 0;
        var compressedBytes = new byte[ms.Length];
        _ = ms.Read(compressedBytes, 0, compressedBytes.Length);

        // Prepend the uncompressed size in the first 4 bytes
        var result = new byte[compressedBytes.Length + 4];
        Buffer.BlockCopy(compressedBytes, 0, result, 4, compressedBytes.Length);
        // The length is written in machine byte order; DecompressString ignores it and
        // decompresses to the end of the data.
        Buffer.BlockCopy(BitConverter.GetBytes(inputBytes.Length), 0, result, 0, 4);

        return Convert.ToBase64String(result);
    }

    public static string DecompressString(string compressedText)
    {
        if(string.IsNullOrEmpty(compressedText))
        {
            return string.Empty;
        }

        byte[] gzipBuffer = Convert.FromBase64String(compressedText);
        // Skips the 4-byte prefix; decoded input shorter than 4 bytes makes this constructor
        // throw.
        using var memoryStream = new MemoryStream(gzipBuffer, 4, gzipBuffer.Length - 4);
        using var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress);
        using var outputMemoryStream = new MemoryStream();
        gzipStream.CopyTo(outputMemoryStream);
        return System.Text.Encoding.UTF8.GetString(outputMemoryStream.ToArray());
    }

    public static byte[] Compress(byte[] data)
    {
        using var compressedStream = new MemoryStream();
        // The GZip stream is closed before ToArray so its trailer is written into
        // compressedStream.
        using(var gzipStream = new GZipStream(compressedStream, CompressionLevel.Optimal))
        {
            gzipStream.Write(data);
        }

        return compressedStream.ToArray();
    }

    public static async Task<byte[]> CompressAsync(byte[] data)
    {
        MemoryStream? compressedStream = new();
        try
        {
            await using GZipStream gzipStream = new(compressedStream, CompressionLevel.Optimal);
            await gzipStream.WriteAsync(data).ConfigureAwait(false);
        }
        finally
        {
            compressedStream?.Dispose();
        }

        // MemoryStream.ToArray still returns the contents after disposal, so reading it after the
        // finally block works.
        return compressedStream.ToArray();
    }

    public static byte[] Decompress(byte[] compressedData)
    {
        using var uncompressedStream = new MemoryStream();
        using(var compressedStream = new MemoryStream(compressedData))
        using(var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
        {
            // Reads until the GZip data ends; the input must be plain GZip, not CompressString
            // output.
            gzipStream.CopyTo(uncompressedStream);
        }

        return uncompressedStream.ToArray();
    }

    public static async Task<byte[]> DecompressAsync(byte[] compressedData)
    {
        MemoryStream? uncompressedStream = null;
        try
        {
            uncompressedStream = new MemoryStream();
            using(var compressedStream = new MemoryStream(compressedData))
            using(var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            {
                await gzipStream.CopyToAsync(uncompressedStream).ConfigureAwait(false);
            }

            return uncompressedStream.ToArray();
        }
        finally
        {
            uncompressedStream?.Dispose();
        }
    }
}
