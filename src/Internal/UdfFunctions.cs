/*
 * Holds the application's custom formula functions in two tiers keyed by upper-case name, and
 * translates their calls to and from the binary blocks the native resolver passes. A numeric call
 * is a flat run of little-endian doubles in and one double out. A typed call decodes a tagged
 * argument block into CellValue arguments, runs the delegate, and encodes its result back through
 * EncodeResult. Registering a name on one tier removes it from the other, so each name answers on
 * at most one tier.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using Calteto.Sheets.Formula;

namespace Calteto.Sheets.Internal;

/// <summary>
/// The registered user functions, and the byte layout in which they
/// exchange arguments and results with the native resolver. The layout
/// lives in two places: <c>DecodeArgs</c> and <c>Encode</c>.
/// </summary>
internal sealed class UdfFunctions
{
    /// <summary>
    /// Tag values Encode writes for each cell kind; bools and errors carry their value in the
    /// number slot.
    /// </summary>
    private const byte TagBlank = 0;
    private const byte TagNumber = 1;
    private const byte TagText = 2;
    private const byte TagBool = 3;
    private const byte TagError = 4;

    private readonly ConcurrentDictionary<string, NumericUserFunction> _numeric = new();
    private readonly ConcurrentDictionary<string, UserFunction> _typed = new();

    internal void Put(string key, NumericUserFunction fn)
    {
        _numeric[key] = fn;
        _typed.TryRemove(key, out _);
    }

    internal void Put(string key, UserFunction fn)
    {
        _typed[key] = fn;
        _numeric.TryRemove(key, out _);
    }

    /// <summary>Numeric tier: eight bytes per argument, out eight bytes.</summary>
    internal byte[] CallNumeric(string name, ReadOnlySpan<byte> wire)
    {
        // The lookup upper-cases the name to match registration keys; an unknown name returns null
        // rather than throwing.
        if (!_numeric.TryGetValue(name.ToUpperInvariant(), out NumericUserFunction? fn))
        {
            return null!;
        }
        // Each argument is one 8-byte double, so 24 bytes give three arguments; leftover bytes
        // short of eight are ignored.
        double[] args = new double[wire.Length / 8];
        for (int i = 0; i < args.Length; i++)
        {
            args[i] = BinaryPrimitives.ReadDoubleLittleEndian(wire[(i * 8)..]);
        }
        byte[] result = new byte[8];
        BinaryPrimitives.WriteDoubleLittleEndian(result, fn(args));
        return result;
    }

    /// <summary>Typed tier.</summary>
    internal byte[] CallTyped(string name, ReadOnlySpan<byte> wire)
    {
        if (!_typed.TryGetValue(name.ToUpperInvariant(), out UserFunction? fn))
        {
            return null!;
        }
        CellValue result = fn(DecodeArgs(wire));
        if (result is null)
        {
            throw new NullReferenceException($"UDF '{name}' returned null; return CellValue.Empty instead");
        }
        return EncodeResult(result);
    }

    // ----- wire <-> CellValue ---------------------------------------

    internal static CellValue[] DecodeArgs(ReadOnlySpan<byte> wire)
    {
        // Layout: a u32 argument count, an int32 row and column pair per argument, a u32 slot
        // count, one tag byte per slot, one little-endian double per slot, then a string list. For
        // a scalar plus a 2 by 3 range: count 2, shapes 0,0,2,3, seven slots, seven tags and 56
        // number bytes.
        int count = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(wire));
        int pos = 4;
        int[] shapes = new int[count * 2];
        for (int i = 0; i < shapes.Length; i++)
        {
            shapes[i] = BinaryPrimitives.ReadInt32LittleEndian(wire[pos..]);
            pos += 4;
        }
        int slotCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(wire[pos..]));
        pos += 4;
        // Every slot has both a tag and a double, whatever its kind; the number array's offset is
        // kept for Num to index into.
        ReadOnlySpan<byte> tags = wire[pos..(pos + slotCount)];
        pos += slotCount;
        int numsAt = pos;
        pos += slotCount * 8;
        string[] strings = ReadStringList(wire[pos..], slotCount);

        CellValue[] args = new CellValue[count];
        int s = 0;
        for (int i = 0; i < count; i++)
        {
            int rows = shapes[2 * i];
            int cols = shapes[2 * i + 1];
            // A 0 by 0 shape marks a scalar using one slot; any other shape consumes rows times
            // columns slots in row-major order.
            if (rows == 0 && cols == 0)
            {
                args[i] = DecodeScalar(tags[s], Num(wire, numsAt, s), strings[s]);
                s++;
                continue;
            }
            CellValue[,] array = new CellValue[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    array[r, c] = DecodeScalar(tags[s], Num(wire, numsAt, s), strings[s]);
                    s++;
                }
            }
            args[i] = CellValue.OfArray(array);
        }
        return args;
    }

    private static double Num(ReadOnlySpan<byte> wire, int numsAt, int slot) =>
        BinaryPrimitives.ReadDoubleLittleEndian(wire[(numsAt + slot * 8)..]);

    private static string[] ReadStringList(ReadOnlySpan<byte> wire, int expected)
    {
        // Each string entry is an int32 byte length then that many UTF-8 bytes; the entry count
        // must equal the slot count.
        int n = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(wire));
        if (n != expected)
        {
            throw new InvalidDataException("UDF argument block: string count does not match the cell count");
        }
        int pos = 4;
        string[] strings = new string[n];
        for (int i = 0; i < n; i++)
        {
            int len = BinaryPrimitives.ReadInt32LittleEndian(wire[pos..]);
            pos += 4;
            // A negative length consumes no bytes and leaves that slot null.
            if (len >= 0)
            {
                strings[i] = Encoding.UTF8.GetString(wire.Slice(pos, len));
                pos += len;
            }
        }
        return strings;
    }

    private static CellValue DecodeScalar(byte tag, double num, string str)
    {
        return CellRange.Decode(tag, num, str);
    }

    /// <summary>
    /// A scalar is written as a 0 by 0 shape; an array is written row by
    /// row, and an empty array is written as the empty value.
    /// </summary>
    internal static byte[] EncodeResult(CellValue v)
    {
        if (v is not CellValue.Array a)
        {
            return Encode(0, 0, new[] { v });
        }
        int rows = a.RowCount;
        int cols = a.ColumnCount;
        // A zero-sized array has no cells to write, so CellValue.Empty is encoded in its place.
        if (rows == 0 || cols == 0)
        {
            return EncodeResult(CellValue.Empty);
        }
        var cells = new CellValue[rows * cols];
        // Cells are flattened row by row, so a 2 by 2 array gives [0,0], [0,1], [1,0], [1,1].
        for (int r = 0, k = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                cells[k++] = a[r, c];
            }
        }
        return Encode(rows, cols, cells);
    }

    private static byte[] Encode(int rows, int cols, CellValue[] cells)
    {
        int total = cells.Length;
        var tags = new byte[total];
        var nums = new double[total];
        var strs = new string[total];
        for (int i = 0; i < total; i++)
        {
            switch (cells[i])
            {
                // A null cell and a blank cell are both written with the blank tag.
                case null or CellValue.Blank:
                    tags[i] = TagBlank;
                    break;
                case CellValue.Number n:
                    tags[i] = TagNumber; nums[i] = n.Value;
                    break;
                case CellValue.Text t:
                    tags[i] = TagText; strs[i] = t.Value;
                    break;
                case CellValue.Bool b:
                    tags[i] = TagBool; nums[i] = b.Value ? 1d : 0d;
                    break;
                case CellValue.Error e:
                    tags[i] = TagError; nums[i] = (int)e.Code;
                    break;
                default:
                    throw new ArgumentException("nested CellValue.Array is not a valid array element");
            }
        }

        byte[] strBlob = CaltetoNative.EncodeStrings(strs);
        // The header holds rows, columns and a u32 cell count in 12 bytes, followed by one tag
        // byte and one 8-byte double per cell, then the native string blob: a single number needs
        // 12 + 1 + 8 bytes before the strings.
        var bytes = new byte[4 + 4 + 4 + total + total * 8 + strBlob.Length];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, rows);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), cols);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), (uint)total);
        tags.CopyTo(bytes, 12);
        int p = 12 + total;
        foreach (double d in nums)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(p), d);
            p += 8;
        }
        strBlob.CopyTo(bytes, p);
        return bytes;
    }
}
