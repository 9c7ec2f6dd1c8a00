// A stand-in for the native calteto engine: minimal valid image files (PNG, JPEG, GIF, BMP, TIFF).
// PNG, BMP and TIFF are written from RGB pixels; JPEG and GIF only as blank (white) images.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Calteto.Engine;

public static class Images
{
    /// <summary>A white image of the given size in the format token png|jpeg|gif|bmp|tiff, or status 3.</summary>
    public static byte[] Blank(string format, int width, int height)
    {
        var white = new byte[width * height * 3];
        Array.Fill(white, (byte)255);
        return format switch
        {
            "png" => Png(width, height, white),
            "bmp" => Bmp(width, height, white),
            "tiff" => Tiff(width, height, white),
            "jpeg" => BlankJpeg(width, height),
            "gif" => BlankGif(width, height),
            _ => throw Fail.Api($"unknown image format '{format}'"),
        };
    }

    /// <summary>A PNG of <paramref name="rgb"/>: width × height pixels, 3 bytes each, row by row from the top.</summary>
    public static byte[] Png(int width, int height, byte[] rgb)
    {
        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(rgb, y * width * 3, width * 3);
            }
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // RGB
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        png.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(body));
        png.Write(word);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>A 24-bit BMP (rows stored bottom-up in BGR, padded to 4 bytes).</summary>
    public static byte[] Bmp(int width, int height, byte[] rgb)
    {
        var stride = (width * 3 + 3) & ~3;
        var bmp = new byte[54 + stride * height];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 24);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                int from = (y * width + x) * 3, to = 54 + (height - 1 - y) * stride + x * 3;
                bmp[to] = rgb[from + 2];
                bmp[to + 1] = rgb[from + 1];
                bmp[to + 2] = rgb[from];
            }
        return bmp;
    }

    /// <summary>An uncompressed little-endian RGB TIFF with one strip.</summary>
    public static byte[] Tiff(int width, int height, byte[] rgb)
    {
        (ushort Tag, ushort Type, int Value)[] entries =
        [
            (256, 4, width), (257, 4, height), (258, 3, 8), (259, 3, 1), (262, 3, 2), (273, 4, 0),
            (277, 3, 3), (278, 4, height), (279, 4, rgb.Length),
        ];
        // Header (8), IFD (2 + 12 per entry + 4), the three BitsPerSample values (6), then the pixels.
        int ifdSize = 2 + entries.Length * 12 + 4, bitsAt = 8 + ifdSize, pixelsAt = bitsAt + 6;
        var tiff = new byte[pixelsAt + rgb.Length];
        "II*\0"u8.CopyTo(tiff);
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(4), 8);
        BinaryPrimitives.WriteInt16LittleEndian(tiff.AsSpan(8), (short)entries.Length);
        for (var i = 0; i < entries.Length; i++)
        {
            var (tag, type, value) = entries[i];
            var at = tiff.AsSpan(10 + i * 12);
            BinaryPrimitives.WriteUInt16LittleEndian(at, tag);
            BinaryPrimitives.WriteUInt16LittleEndian(at[2..], type);
            BinaryPrimitives.WriteInt32LittleEndian(at[4..], tag == 258 ? 3 : 1);
            value = tag switch { 258 => bitsAt, 273 => pixelsAt, _ => value };
            if (type == 3 && tag != 258) BinaryPrimitives.WriteUInt16LittleEndian(at[8..], (ushort)value);
            else BinaryPrimitives.WriteInt32LittleEndian(at[8..], value);
        }
        for (var i = 0; i < 3; i++) tiff[bitsAt + i * 2] = 8;
        rgb.CopyTo(tiff, pixelsAt);
        return tiff;
    }

    /// <summary>
    /// A white baseline grayscale JPEG: quantization 1, a DC table with the categories 0 and 10 and an
    /// AC table holding only end-of-block, so every 8×8 block after the first is the bits 000.
    /// </summary>
    public static byte[] BlankJpeg(int width, int height)
    {
        var jpeg = new MemoryStream();
        jpeg.Write([0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0]);
        jpeg.Write([0xFF, 0xDB, 0, 67, 0]);
        for (var i = 0; i < 64; i++) jpeg.WriteByte(1);
        jpeg.Write([0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0]);
        jpeg.Write([0xFF, 0xC4, 0, 21, 0x00, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 10]);
        jpeg.Write([0xFF, 0xC4, 0, 20, 0x10, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0]);
        jpeg.Write([0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0]);
        // First block: DC category 10 (code 01) with the value 1016 = 8 × (255 - 128), then EOB (0).
        var bits = new BitWriter(jpeg);
        bits.Write(0b01, 2);
        bits.Write(1016, 10);
        bits.Write(0, 1);
        for (long n = (long)((width + 7) / 8) * ((height + 7) / 8) - 1; n > 0; n--) bits.Write(0, 3);
        bits.Flush();
        jpeg.Write([0xFF, 0xD9]);
        return jpeg.ToArray();
    }

    /// <summary>Most-significant-bit-first writer with JPEG byte stuffing; pads with 1 bits.</summary>
    private sealed class BitWriter(Stream output)
    {
        private int _byte, _count;

        public void Write(int value, int length)
        {
            for (var i = length - 1; i >= 0; i--)
            {
                _byte = (_byte << 1) | ((value >> i) & 1);
                if (++_count == 8) Emit();
            }
        }

        public void Flush()
        {
            while (_count != 0) Write(1, 1);
        }

        private void Emit()
        {
            output.WriteByte((byte)_byte);
            if (_byte == 0xFF) output.WriteByte(0);
            _byte = _count = 0;
        }
    }

    /// <summary>A white GIF89a: a two-colour palette and the LZW-coded pixels.</summary>
    public static byte[] BlankGif(int width, int height)
    {
        var gif = new MemoryStream();
        gif.Write("GIF89a"u8);
        gif.Write([(byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0x80, 0, 0]);
        gif.Write([255, 255, 255, 0, 0, 0]);
        gif.Write([0x2C, 0, 0, 0, 0, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0, 2]);
        var data = Lzw(new byte[width * height], 2);
        for (var at = 0; at < data.Length; at += 255)
        {
            var n = Math.Min(255, data.Length - at);
            gif.WriteByte((byte)n);
            gif.Write(data, at, n);
        }
        gif.Write([0, 0x3B]);
        return gif.ToArray();
    }

    /// <summary>GIF's variable-width LZW, codes packed least-significant bit first.</summary>
    private static byte[] Lzw(byte[] pixels, int minCodeSize)
    {
        var output = new List<byte>();
        int clear = 1 << minCodeSize, width = minCodeSize + 1, next = clear + 2, buffer = 0, count = 0;
        var table = new Dictionary<int, int>();
        void Emit(int code)
        {
            buffer |= code << count;
            for (count += width; count >= 8; count -= 8, buffer >>= 8) output.Add((byte)buffer);
        }
        Emit(clear);
        var prefix = pixels.Length > 0 ? pixels[0] : 0;
        for (var i = 1; i < pixels.Length; i++)
        {
            var key = (prefix << 8) | pixels[i];
            if (table.TryGetValue(key, out var code))
            {
                prefix = code;
                continue;
            }
            Emit(prefix);
            if (next == 4096)
            {
                Emit(clear);
                table.Clear();
                (next, width) = (clear + 2, minCodeSize + 1);
            }
            else if ((table[key] = next++) >= 1 << width) width++;
            prefix = pixels[i];
        }
        Emit(prefix);
        Emit(clear + 1);
        if (count > 0) output.Add((byte)buffer);
        return [.. output];
    }
}
