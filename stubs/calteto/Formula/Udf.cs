// A stand-in for the native calteto engine: user-defined functions, called back through the callback the library installs.
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Calteto.Engine.Formulas;
using FValue = Calteto.Engine.Formulas.Value;

namespace Calteto.Engine;

/// <summary>
/// Per workbook: the installed callback, its user data and the registered names with their kind
/// (1 numeric: f64 arguments and result; 2 typed: the shaped value blocks of native/part2.md).
/// </summary>
public static unsafe class Udf
{
    public const int Numeric = 1, Typed = 2;

    sealed class State
    {
        public delegate* unmanaged[Cdecl]<IntPtr, long, int, byte*, nuint, byte*, nuint, IntPtr, int> Callback;
        public IntPtr UserData;
        public readonly Dictionary<string, int> Names = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The slot the callback answers into through calteto_udf_set_result.</summary>
    public sealed class Slot
    {
        public byte[]? Data;
    }

    static readonly ConditionalWeakTable<Book, State> States = new();

    public static void Install(Book book, delegate* unmanaged[Cdecl]<IntPtr, long, int, byte*, nuint, byte*, nuint, IntPtr, int> callback, IntPtr userData)
    {
        var state = States.GetOrCreateValue(book);
        state.Callback = callback;
        state.UserData = userData;
    }

    public static void Register(Book book, string name, int kind)
    {
        if (string.IsNullOrEmpty(name)) throw Fail.Api("a user function needs a name");
        if (kind is not (Numeric or Typed)) throw Fail.Api($"unknown user function kind {kind}");
        States.GetOrCreateValue(book).Names[name] = kind;
    }

    public static void Unregister(Book book) => States.Remove(book);

    public static bool IsRegistered(Book book, string name) => States.TryGetValue(book, out var s) && s.Names.ContainsKey(name);

    /// <summary>Calls the function back; a failing or silent callback gives #VALUE!.</summary>
    public static FValue Call(Book book, string name, FValue[] args)
    {
        if (!States.TryGetValue(book, out var state) || state.Callback == null || !state.Names.TryGetValue(name, out int kind))
            return FValue.Error(Errors.Name);
        byte[] wire;
        if (kind == Numeric)
        {
            var numbers = new List<double>();
            foreach (var a in args)
                foreach (var v in a.Kind == ValueKind.Array ? a.Array!.Cast<FValue>() : [a])
                {
                    if (v.IsError) return v;
                    if (a.Kind == ValueKind.Array && v.Kind != ValueKind.Number) continue;
                    if (!Evaluator.Num(v, out double d, out var e)) return e;
                    numbers.Add(d);
                }
            wire = new byte[numbers.Count * 8];
            for (int i = 0; i < numbers.Count; i++) BinaryPrimitives.WriteDoubleLittleEndian(wire.AsSpan(i * 8), numbers[i]);
        }
        else wire = EncodeTyped(args);
        var slot = new Slot();
        var handle = GCHandle.Alloc(slot);
        int status;
        try
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            fixed (byte* pName = nameBytes)
            fixed (byte* pArgs = wire)
                status = state.Callback(state.UserData, book.Handle, kind, pName, (nuint)nameBytes.Length, pArgs, (nuint)wire.Length, GCHandle.ToIntPtr(handle));
        }
        finally { handle.Free(); }
        if (status != 0 || slot.Data is null) return FValue.Error(Errors.Value);
        try
        {
            if (kind == Numeric) return slot.Data.Length >= 8 ? FValue.Of(BinaryPrimitives.ReadDoubleLittleEndian(slot.Data)) : FValue.Error(Errors.Value);
            return DecodeTyped(slot.Data);
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return FValue.Error(Errors.Value);
        }
    }

    /// <summary>calteto_udf_set_result: copies the answer into the slot the engine passed to the callback.</summary>
    public static void SetResult(IntPtr slot, byte* data, nuint len)
    {
        if (slot == IntPtr.Zero || GCHandle.FromIntPtr(slot).Target is not Slot target) throw Fail.Api("not a user-function result slot");
        target.Data = data == null ? [] : new ReadOnlySpan<byte>(data, checked((int)len)).ToArray();
    }

    /// <summary>u32 count; count × (i32 rows, i32 cols) with (0,0) for a scalar; u32 slots; tags; f64s; string block.</summary>
    static byte[] EncodeTyped(FValue[] args)
    {
        var cells = new List<FValue>();
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((uint)args.Length);
        foreach (var a in args)
        {
            if (a.Kind == ValueKind.Array)
            {
                w.Write(a.Array!.GetLength(0));
                w.Write(a.Array.GetLength(1));
                cells.AddRange(a.Array.Cast<FValue>());
            }
            else
            {
                w.Write(0L);
                cells.Add(a);
            }
        }
        w.Write((uint)cells.Count);
        foreach (var v in cells) w.Write(v.Tag);
        foreach (var v in cells) w.Write(v.Kind is ValueKind.Number or ValueKind.Bool or ValueKind.Error ? v.Number : 0);
        w.Flush();
        Abi.WriteStrings(ms, cells.Select(v => v.Kind == ValueKind.Text ? v.Text : null).ToList());
        return ms.ToArray();
    }

    /// <summary>i32 rows, i32 cols ((0,0) scalar), u32 total, tags, f64s, string block.</summary>
    static FValue DecodeTyped(byte[] data)
    {
        var span = data.AsSpan();
        int rows = BinaryPrimitives.ReadInt32LittleEndian(span), cols = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        int total = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(span[8..]));
        var strings = Abi.ReadStrings(span[(12 + total * 9)..], out _);
        FValue At(int i) => FValue.FromWire(data[12 + i], BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(12 + total + i * 8)), i < strings.Length ? strings[i] : null);
        if (rows == 0 && cols == 0) return total > 0 ? At(0) : FValue.Blank;
        var array = new FValue[rows, cols];
        for (int i = 0; i < rows * cols; i++) array[i / cols, i % cols] = At(i);
        return FValue.OfArray(array);
    }
}
