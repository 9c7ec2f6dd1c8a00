// A stand-in for the native calteto engine: reading and writing cell values.
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class ValueExports
{
    /// <summary>The cell count of r1..r2 × c1..c2, or status 3 for a rectangle off the grid.</summary>
    public static int Area(int r1, int c1, int r2, int c2)
    {
        if (r1 < 0 || c1 < 0 || r2 < r1 || c2 < c1 || r2 > 1048575 || c2 > 16383)
            throw Fail.Api($"bad range rows {r1}-{r2}, columns {c1}-{c2}");
        return checked((r2 - r1 + 1) * (c2 - c1 + 1));
    }

    /// <summary>The values of r1..r2 × c1..c2, row-major (formula cells give their cached value).</summary>
    public static Value[] Read(Sheet sheet, int r1, int c1, int r2, int c2)
    {
        var width = c2 - c1 + 1;
        var values = new Value[Area(r1, c1, r2, c2)];
        foreach (var (r, c, cell) in sheet.CellsIn(r1, c1, r2, c2)) values[(r - r1) * width + c - c1] = cell.Value;
        return values;
    }

    private static void Write(Book book, Sheet sheet, int r1, int c1, int r2, int c2, IReadOnlyList<Value> values)
    {
        var width = c2 - c1 + 1;
        for (var i = 0; i < values.Count; i++) sheet.SetValue(r1 + i / width, c1 + i % width, values[i]);
        book.CellsChanged(sheet);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_values")]
    public static int SetValues(long handle, int sheet, int r1, int c1, int r2, int c2,
        byte* tags, nuint tagsLen, double* nums, nuint numsLen, byte* strs, nuint strsLen)
        => Abi.Run(handle, sheet, (book, s) => Write(book, s, r1, c1, r2, c2, Abi.InValues(Area(r1, c1, r2, c2), tags, tagsLen, nums, numsLen, strs, strsLen)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_numbers")]
    public static int SetNumbers(long handle, int sheet, int r1, int c1, int r2, int c2, double* data, nuint dataLen) => Abi.Run(handle, sheet, (book, s) =>
    {
        var n = Area(r1, c1, r2, c2);
        if ((int)dataLen != n) throw Fail.Api($"{dataLen} numbers for {n} cells");
        Write(book, s, r1, c1, r2, c2, Abi.InDoubles(data, dataLen).Select(d => double.IsNaN(d) ? Value.Blank : Value.Of(d)).ToArray());
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_range_values")]
    public static int RangeValues(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutValues(result, Read(s, r1, c1, r2, c2)));

    /// <summary>Numbers as they are, booleans as 1/0, anything else NaN.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_range_numbers")]
    public static int RangeNumbers(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutDoubles(result,
            Read(s, r1, c1, r2, c2).Select(v => v.Kind is Kind.Number or Kind.Bool ? v.Num : double.NaN).ToArray()));

    /// <summary>One byte per cell: 1 value, 2 formula, 4 non-default style, 8 note or threaded comment, 16 hyperlink.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_range_content_flags")]
    public static int RangeContentFlags(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var width = c2 - c1 + 1;
        var flags = new byte[Area(r1, c1, r2, c2)];
        foreach (var (r, c, cell) in s.CellsIn(r1, c1, r2, c2))
            flags[(r - r1) * width + c - c1] = (byte)((cell.Value.Kind != Kind.Blank ? 1 : 0) | (cell.Formula is not null ? 2 : 0) | (cell.Style != 0 ? 4 : 0)
                | (cell.Comment is not null || cell.ThreadedComments is not null ? 8 : 0) | (cell.Hyperlink is not null ? 16 : 0));
        Abi.OutBytes(result, flags);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_used_range")]
    public static int UsedRange(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.UsedBounds() is { } b) Abi.OutInts(result, [b.R1, b.C1, b.R2, b.C2]);
        else Abi.OutInts(result, []);
    });
}
