// A stand-in for the native calteto engine: the streaming writer. It writes one .xlsx with a single
// sheet straight into the zip as rows arrive, without building a workbook model.
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Calteto.Engine;

/// <summary>One streaming writer (its own handle space).</summary>
public sealed class StreamBook(string path, FileStream file) : IDisposable
{
    public string Path { get; } = path;
    public ZipArchive Zip { get; } = new(file, ZipArchiveMode.Create);
    public List<(string? NumberFormat, bool Bold, bool Italic)> Styles { get; } = [];
    public string? SheetName { get; set; }
    public StreamWriter? SheetXml { get; set; }
    public int LastRow { get; set; } = -1;
    public bool Finished { get; set; }

    public void Dispose()
    {
        SheetXml?.Dispose();
        Zip.Dispose();
    }

    /// <summary>Opens the one worksheet part.</summary>
    public void StartSheet(string name)
    {
        SheetName = name;
        SheetXml = new StreamWriter(Zip.CreateEntry("xl/worksheets/sheet1.xml", CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
        SheetXml.Write(Ooxml.Header + Ooxml.SheetStart);
    }
}

public static unsafe class StreamExports
{
    private static readonly Dictionary<long, StreamBook> Streams = [];
    private static long _next;

    private static int Run(long handle, Action<StreamBook> body) => Abi.Run(() =>
    {
        StreamBook stream;
        lock (Streams) stream = Streams.GetValueOrDefault(handle) ?? throw Fail.Api($"unknown stream handle {handle}");
        lock (stream)
        {
            if (stream.Finished) throw Fail.Api("the streaming writer is finished");
            body(stream);
        }
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_stream_create")]
    public static int StreamCreate(byte* path, nuint pathLen, long* result) => Abi.Run(() =>
    {
        Abi.CheckLicence();
        var file = Abi.InStr(path, pathLen) ?? "";
        var stream = new StreamBook(file, new FileStream(file, FileMode.Create, FileAccess.Write));
        lock (Streams) Streams[*result = ++_next] = stream;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_stream_add_style")]
    public static int StreamAddStyle(long handle, byte* numberFormat, nuint numberFormatLen, byte bold, byte italic, int* result) => Run(handle, stream =>
    {
        stream.Styles.Add((Abi.InStr(numberFormat, numberFormatLen), bold != 0, italic != 0));
        *result = stream.Styles.Count;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_stream_start_sheet")]
    public static int StreamStartSheet(long handle, byte* name, nuint nameLen) => Run(handle, stream =>
    {
        if (stream.SheetName is not null) throw Fail.Api("the streaming writer writes a single sheet");
        var sheetName = Abi.InStr(name, nameLen);
        new Book().CheckName(sheetName);
        stream.StartSheet(sheetName!);
    });

    /// <summary>meta holds [column, kind, style] per cell; kinds 0 blank, 1 number, 2 text, 3 bool, 4 formula, 5 formula with cached value.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_stream_write_row")]
    public static int StreamWriteRow(long handle, int row, int* meta, nuint metaLen, double* numbers, nuint numbersLen,
        byte* strings, nuint stringsLen, int cellCount) => Run(handle, stream =>
    {
        if (stream.SheetXml is null) throw Fail.Api("start the sheet before writing rows");
        if (row <= stream.LastRow || row > 1048575) throw Fail.Api($"row {row} is out of order (rows are written in ascending order)");
        if (cellCount < 0 || (nuint)cellCount * 3 > metaLen) throw Fail.Api("the row's cell metadata is short");
        var texts = Abi.InStrings(strings, stringsLen);
        int number = 0, text = 0;
        var cells = new SortedDictionary<int, (Value, string?, int)>();
        for (var i = 0; i < cellCount; i++)
        {
            int col = meta[i * 3], kind = meta[i * 3 + 1], style = meta[i * 3 + 2];
            if (col is < 0 or > 16383 || style < 0 || style > stream.Styles.Count) throw Fail.Api($"bad cell column {col} or style {style}");
            double Number() => number < (int)numbersLen ? numbers[number++] : throw Fail.Api("the row's numbers are short");
            string Text() => text < texts.Length ? texts[text++] ?? "" : throw Fail.Api("the row's strings are short");
            cells[col] = kind switch
            {
                1 => (Value.Of(Number()), null, style),
                2 => (Value.Of(Text()), null, style),
                3 => (Value.Of(Number() != 0), null, style),
                4 => (Value.Blank, Text(), style),
                5 => (Value.Of(Number()), Text(), style),
                _ => (Value.Blank, null, style),
            };
        }
        var x = new StringBuilder($"<row r=\"{row + 1}\">");
        foreach (var (col, (value, formula, style)) in cells) Ooxml.WriteCell(x, row, col, value, formula, style);
        stream.SheetXml.Write(x.Append("</row>"));
        stream.LastRow = row;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_stream_finish")]
    public static int StreamFinish(long handle) => Run(handle, stream =>
    {
        if (stream.SheetXml is null) stream.StartSheet("Sheet1");
        stream.SheetXml!.Write(Ooxml.SheetEnd);
        stream.SheetXml.Dispose();
        stream.SheetXml = null;
        Ooxml.WritePackage(stream.Zip, Files.Format(stream.Path), [(stream.SheetName!, 0)], 0, false, stream.Styles);
        stream.Finished = true;
        stream.Dispose();
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_stream_close")]
    public static int StreamClose(long handle) => Abi.Run(() =>
    {
        StreamBook? stream;
        lock (Streams)
            if (!Streams.Remove(handle, out stream)) throw Fail.Api($"unknown stream handle {handle}");
        lock (stream) stream.Dispose();
    });
}
