// A stand-in for the native calteto engine. This file is the ABI layer every export uses:
// status codes, the per-thread last error, result buffers and the input/output encodings of
// native/part1.md §1.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

/// <summary>The result buffer every export hands out; freed once by calteto_buf_free.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct CaltetoBuf
{
    public byte* Ptr;
    public nuint Len;
    public nuint Cap;
}

/// <summary>A failure with its status code: 1 I/O, 2 formula, 3 anything else.</summary>
public sealed class Fail(int status, string message) : Exception(message)
{
    public int Status { get; } = status;

    public static Fail Io(string message) => new(1, message);
    public static Fail Formula(string message) => new(2, message);
    public static Fail Api(string message) => new(3, message);
}

/// <summary>Runs export bodies and converts between the wire encodings and managed values.</summary>
public static unsafe class Abi
{
    [ThreadStatic] private static string? _lastError;

    /// <summary>The last failure's message on this thread (calteto_last_error_message).</summary>
    public static string LastError => _lastError ?? "";

    /// <summary>The enforce query registered by calteto_set_enforce_query (null: not enforced).</summary>
    public static delegate* unmanaged[Cdecl]<byte> EnforceQuery;

    /// <summary>
    /// Runs an export body: catches everything, records the message for this thread and returns
    /// the status (a <see cref="Fail"/> carries its own; I/O exceptions give 1; anything else 3).
    /// </summary>
    public static int Run(Action body)
    {
        try
        {
            body();
            return 0;
        }
        catch (Exception e)
        {
            _lastError = e.Message;
            return e switch
            {
                Fail f => f.Status,
                IOException or UnauthorizedAccessException => 1,
                _ => 3,
            };
        }
    }

    /// <summary>Runs a body on the workbook behind <paramref name="handle"/>, holding its lock.</summary>
    public static int Run(long handle, Action<Book> body) => Run(() =>
    {
        var book = Registry.Get(handle);
        lock (book) body(book);
    });

    /// <summary>Runs a body on two workbooks, holding both locks (taken in handle order).</summary>
    public static int Run2(long first, long second, Action<Book, Book> body) => Run(() =>
    {
        Book a = Registry.Get(first), b = Registry.Get(second);
        lock (first < second ? a : b)
        lock (first < second ? b : a)
            body(a, b);
    });

    /// <summary>Runs a body on one tab of a workbook (bad index: status 3).</summary>
    public static int Run(long handle, int sheet, Action<Book, Sheet> body)
        => Run(handle, book => body(book, book.SheetAt(sheet)));

    /// <summary>Fails with status 3 when the registered enforce query says a licence is required.</summary>
    public static void CheckLicence()
    {
        if (EnforceQuery != null && EnforceQuery() == 1)
            throw Fail.Api("no licence is in force: the calteto stand-in has no licence, and licence enforcement is on");
    }

    // ---------- inputs ----------

    /// <summary>A UTF-8 input string; NULL gives null, a non-NULL empty span gives "".</summary>
    public static string? InStr(byte* p, nuint len) => p == null ? null : Encoding.UTF8.GetString(p, checked((int)len));

    /// <summary>A byte span; NULL gives null.</summary>
    public static byte[]? InBytes(byte* p, nuint len) => p == null ? null : new ReadOnlySpan<byte>(p, checked((int)len)).ToArray();

    /// <summary>An int32 array; <paramref name="count"/> is the number of ints.</summary>
    public static int[] InInts(int* p, nuint count) => p == null ? [] : new ReadOnlySpan<int>(p, checked((int)count)).ToArray();

    /// <summary>A double array; <paramref name="count"/> is the number of doubles.</summary>
    public static double[] InDoubles(double* p, nuint count) => p == null ? [] : new ReadOnlySpan<double>(p, checked((int)count)).ToArray();

    /// <summary>A string block (u32 count, then i32 length + UTF-8 per entry, -1 = null); NULL gives [].</summary>
    public static string?[] InStrings(byte* p, nuint len)
    {
        if (p == null) return [];
        var span = new ReadOnlySpan<byte>(p, checked((int)len));
        return ReadStrings(span, out _);
    }

    /// <summary>A JSON document; NULL gives null, malformed text fails with status 3.</summary>
    public static JsonNode? InJson(byte* p, nuint len)
    {
        var text = InStr(p, len);
        if (text is null) return null;
        try { return JsonNode.Parse(text); }
        catch (Exception e) { throw Fail.Api("malformed JSON: " + e.Message); }
    }

    /// <summary>
    /// The cell values of calteto_set_values: n tags, n doubles, a string block of at least n
    /// entries (or NULL). Any other count fails with status 3.
    /// </summary>
    public static Value[] InValues(int n, byte* tags, nuint tagCount, double* nums, nuint numCount, byte* strs, nuint strsLen)
    {
        var s = InStrings(strs, strsLen);
        if ((int)tagCount != n || (int)numCount != n || (strs != null && s.Length < n))
            throw Fail.Api($"value block holds {tagCount} tags and {numCount} numbers for {n} cells");
        var values = new Value[n];
        for (var i = 0; i < n; i++)
            values[i] = Value.FromTag(tags[i], nums[i], i < s.Length ? s[i] : null);
        return values;
    }

    internal static string?[] ReadStrings(ReadOnlySpan<byte> span, out int used)
    {
        var count = BinaryPrimitives.ReadUInt32LittleEndian(span);
        var items = new string?[count];
        var at = 4;
        for (var i = 0; i < count; i++)
        {
            var n = BinaryPrimitives.ReadInt32LittleEndian(span[at..]);
            at += 4;
            if (n < 0) continue;
            items[i] = Encoding.UTF8.GetString(span.Slice(at, n));
            at += n;
        }
        used = at;
        return items;
    }

    // ---------- outputs ----------

    /// <summary>The one allocator of every result buffer; an empty result is non-NULL with Len 0.</summary>
    public static void OutBytes(CaltetoBuf* result, ReadOnlySpan<byte> data)
    {
        var p = (byte*)NativeMemory.Alloc((nuint)Math.Max(data.Length, 1));
        data.CopyTo(new Span<byte>(p, data.Length));
        *result = new CaltetoBuf { Ptr = p, Len = (nuint)data.Length, Cap = (nuint)data.Length };
    }

    /// <summary>The "no value" result: a NULL buffer.</summary>
    public static void OutNull(CaltetoBuf* result) => *result = default;

    /// <summary>UTF-8 text, or a NULL buffer for null.</summary>
    public static void OutStr(CaltetoBuf* result, string? text)
    {
        if (text is null) OutNull(result);
        else OutBytes(result, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Packed int32 LE values.</summary>
    public static void OutInts(CaltetoBuf* result, ReadOnlySpan<int> values) => OutBytes(result, MemoryMarshal.AsBytes(values));

    /// <summary>Packed float64 LE values.</summary>
    public static void OutDoubles(CaltetoBuf* result, ReadOnlySpan<double> values) => OutBytes(result, MemoryMarshal.AsBytes(values));

    /// <summary>A string block (null entries as -1).</summary>
    public static void OutStrings(CaltetoBuf* result, IReadOnlyCollection<string?> items)
    {
        var buffer = new MemoryStream();
        WriteStrings(buffer, items);
        OutBytes(result, buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
    }

    /// <summary>A values block: u32 n | n tags | n doubles | string block of n entries.</summary>
    public static void OutValues(CaltetoBuf* result, IReadOnlyList<Value> values)
    {
        var n = values.Count;
        var buffer = new MemoryStream();
        Span<byte> word = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(word, (uint)n);
        buffer.Write(word[..4]);
        foreach (var v in values) buffer.WriteByte((byte)v.Kind);
        foreach (var v in values)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(word, v.Num);
            buffer.Write(word);
        }
        var strings = new string?[n];
        for (var i = 0; i < n; i++) strings[i] = values[i].Kind == Kind.Text ? values[i].Str : null;
        WriteStrings(buffer, strings);
        OutBytes(result, buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
    }

    /// <summary>A JSON document as UTF-8 text, or NULL for null.</summary>
    public static void OutJson(CaltetoBuf* result, JsonNode? node) => OutStr(result, node?.ToJsonString());

    /// <summary>A one-byte bool out-param (write exactly one byte).</summary>
    public static void OutFlag(byte* result, bool value) => *result = value ? (byte)1 : (byte)0;

    internal static void WriteStrings(Stream buffer, IReadOnlyCollection<string?> items)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(word, (uint)items.Count);
        buffer.Write(word);
        foreach (var s in items)
        {
            var bytes = s is null ? null : Encoding.UTF8.GetBytes(s);
            BinaryPrimitives.WriteInt32LittleEndian(word, bytes?.Length ?? -1);
            buffer.Write(word);
            if (bytes is not null) buffer.Write(bytes);
        }
    }
}
