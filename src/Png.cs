/*
 * Writes an 8-bit RGBA image as a PNG file in memory. The file holds a signature, an IHDR chunk,
 * one zlib-compressed IDAT chunk and an empty IEND chunk, and each chunk ends in a CRC-32 over its
 * type and data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PririRio.Capture;

internal static class Png
{
    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial, filled once when the class is first used.
    /// </summary>
    static readonly uint[] Table = MakeTable();

    static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    static uint Crc(byte[] data, int start, int length)
    {
        uint c = 0xffffffff;
        for (int i = start; i < start + length; i++)
            c = Table[(c ^ data[i]) & 255] ^ (c >> 8);
        return c ^ 0xffffffff;
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        // Array.Reverse turns BitConverter's little-endian output into the big-endian order that
        // PNG needs. The length excludes the type, but the CRC covers it.
        var length = BitConverter.GetBytes(data.Length);
        Array.Reverse(length);
        s.Write(length);
        var head = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type).CopyTo(head, 0);
        data.CopyTo(head, 4);
        s.Write(head);
        var crc = BitConverter.GetBytes(Crc(head, 0, head.Length));
        Array.Reverse(crc);
        s.Write(crc);
    }

    public static byte[] Encode(byte[] rgba, int w, int h)
    {
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        var wb = BitConverter.GetBytes(w); Array.Reverse(wb); wb.CopyTo(ihdr, 0);
        var hb = BitConverter.GetBytes(h); Array.Reverse(hb); hb.CopyTo(ihdr, 4);
        // Bit depth 8, colour type 6 (RGBA). Compression, filter and interlace stay 0.
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(ms, "IHDR", ihdr);
        using var raw = new MemoryStream();
        // Each row starts with filter byte 0, meaning no filter. rgba must hold at least w * h * 4
        // bytes. Disposing the zlib stream flushes it, and leaveOpen keeps raw readable for
        // ToArray.
        using (var zl = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++)
            {
                zl.WriteByte(0);
                zl.Write(rgba, y * w * 4, w * 4);
            }
        Chunk(ms, "IDAT", raw.ToArray());
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }
}
