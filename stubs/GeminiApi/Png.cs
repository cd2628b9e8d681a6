// Stands in for DALL-E's pictures: draws an image from a seed and writes it with a tiny PNG encoder
// (IHDR, one zlib IDAT, IEND; no System.Drawing). Also reads an image's pixel size (PNG or JPEG).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace GeminiApi;

public static class Png
{
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>Encodes 8-bit RGB pixels (row by row, 3 bytes each) as a PNG file.</summary>
    public static byte[] Encode(int width, int height, byte[] rgb)
    {
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 2; // colour type: RGB

        using var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0); // filter: none
                z.Write(rgb, y * width * 3, width * 3);
            }

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var word = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc ^ 0xFFFFFFFF);
        s.Write(word);
    }

    /// <summary>
    /// Draws a gradient between two seed colours with seed-placed rings. Coordinates are relative,
    /// so a smaller size gives the same picture (the thumbnail).
    /// </summary>
    public static byte[] Draw(int width, int height, byte[] seed)
    {
        var rgb = new byte[width * height * 3];
        double angle = seed[6] / 255.0 * 2 * Math.PI, cos = Math.Cos(angle), sin = Math.Sin(angle);
        double cx = seed[7] / 255.0, cy = seed[8] / 255.0, rings = 2 + seed[9] % 7;
        for (int y = 0, i = 0; y < height; y++)
        {
            double v = height > 1 ? y / (height - 1.0) : 0;
            for (int x = 0; x < width; x++)
            {
                double u = width > 1 ? x / (width - 1.0) : 0;
                double t = Math.Clamp(0.5 + ((u - 0.5) * cos + (v - 0.5) * sin) * 1.2, 0, 1);
                double ring = 0.5 + 0.5 * Math.Sin(Math.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy)) * rings * 2 * Math.PI);
                double mix = 0.7 * t + 0.3 * ring;
                for (int c = 0; c < 3; c++)
                    rgb[i++] = (byte)(seed[c] + (seed[c + 3] - seed[c]) * mix);
            }
        }
        return rgb;
    }

    /// <summary>Width and height from a PNG's IHDR or a JPEG's SOF0/SOF2 marker; null otherwise.</summary>
    public static (int Width, int Height)? Size(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 137 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (int i = 2; i + 9 < b.Length && b[i] == 0xFF;)
        {
            byte marker = b[i + 1];
            if (marker is 0xC0 or 0xC1 or 0xC2)
                return (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
            i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
        }
        return null;
    }
}
