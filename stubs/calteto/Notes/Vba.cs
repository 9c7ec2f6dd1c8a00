// A stand-in for the native calteto engine: the VBA project of a macro-enabled workbook. The project's bytes
// (xl/vbaProject.bin, a compound file) are kept as they were read and written back to .xlsm/.xltm packages;
// the modules are read from them on request: the VBA/dir stream lists each module's name, stream, kind and
// text offset, and the stream holds the source after that offset, both compressed as MS-OVBA describes.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using OpenMcdf;

namespace Calteto.Engine;

public sealed partial class Book
{
    /// <summary>The bytes of xl/vbaProject.bin as read, or null.</summary>
    public byte[]? VbaProject { get; set; }
}

public static class Vba
{
    static Vba() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The modules as calteto_vba_modules_json answers them: name, kind (standard, class or document), source.</summary>
    public static JsonArray Modules(byte[]? project)
    {
        var modules = new JsonArray();
        if (project is null) return modules;
        using var root = RootStorage.Open(new MemoryStream(project));
        var vba = root.OpenStorage("VBA");
        // A module of type 0x0022 is a document module when the PROJECT stream says "Document=Name/&H…", else a class.
        var documents = root.TryOpenStream("PROJECT", out var info)
            ? Encoding.Latin1.GetString(Ooxml.ReadAll(info)).Split("\r\n").Where(l => l.StartsWith("Document=")).Select(l => l[9..].Split('/')[0]).ToHashSet()
            : [];
        var dir = Decompress(Ooxml.ReadAll(vba.OpenStream("dir")));
        var text = Encoding.Latin1;
        string name = "", stream = "", kind = "standard";
        var offset = 0;
        // Records are an id (2 bytes), a size (4) and that many bytes; PROJECTVERSION (0x0009) has 6 bytes after a size of 4.
        for (var at = 0; at + 6 <= dir.Length;)
        {
            var id = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(at));
            var data = dir.AsSpan(at + 6, id == 0x0009 ? 6 : BinaryPrimitives.ReadInt32LittleEndian(dir.AsSpan(at + 2)));
            at += 6 + data.Length;
            switch (id)
            {
                case 0x0003: text = Encoding.GetEncoding(BinaryPrimitives.ReadUInt16LittleEndian(data)); break;
                case 0x0019: name = text.GetString(data); break;
                case 0x0047: name = Encoding.Unicode.GetString(data); break;
                case 0x001A: stream = text.GetString(data); break;
                case 0x0032: stream = Encoding.Unicode.GetString(data); break;
                case 0x0031: offset = BinaryPrimitives.ReadInt32LittleEndian(data); break;
                case 0x0021: kind = "standard"; break;
                case 0x0022: kind = documents.Contains(name) ? "document" : "class"; break;
                case 0x002B:
                    var source = Decompress(Ooxml.ReadAll(vba.OpenStream(stream)).AsSpan(offset));
                    modules.Add((JsonNode)new JsonObject { ["name"] = name, ["kind"] = kind, ["source"] = text.GetString(source) });
                    break;
            }
        }
        return modules;
    }

    /// <summary>
    /// Decompresses an MS-OVBA compressed container: a signature byte 1, then chunks of a 2-byte header (size - 3 in
    /// bits 0-11, compressed flag in bit 15) and either 4096 raw bytes or token sequences: a flag byte whose bits,
    /// low first, mark the next eight tokens as literal bytes (0) or 2-byte copy tokens (1) of a length and an offset
    /// back into the chunk's output, split at a bit that grows with the chunk's output so far.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> container)
    {
        var output = new List<byte>();
        for (var at = 1; at + 2 <= container.Length;)
        {
            var header = BinaryPrimitives.ReadUInt16LittleEndian(container[at..]);
            var end = Math.Min(container.Length, at + (header & 0xFFF) + 3);
            var start = output.Count;
            at += 2;
            if ((header & 0x8000) == 0)
            {
                output.AddRange(container[at..end]);
                at = end;
            }
            while (at < end)
            {
                var flags = container[at++];
                for (var bit = 0; bit < 8 && at < end; bit++)
                {
                    if ((flags >> bit & 1) == 0)
                    {
                        output.Add(container[at++]);
                        continue;
                    }
                    var token = BinaryPrimitives.ReadUInt16LittleEndian(container[at..]);
                    at += 2;
                    var offsetBits = Math.Max(4, 32 - BitOperations.LeadingZeroCount((uint)(output.Count - start - 1)));
                    var length = (token & (0xFFFF >> offsetBits)) + 3;
                    var from = output.Count - ((token >> (16 - offsetBits)) + 1);
                    for (var i = 0; i < length; i++) output.Add(output[from + i]);
                }
            }
        }
        return output.ToArray();
    }
}
