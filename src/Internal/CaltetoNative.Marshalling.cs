/*
 * Loads the calteto native library and marshals every value that crosses into it or back out. A
 * static resolver lets an environment variable pin the library file; otherwise the runtime's
 * normal probing finds it. Strings go in as UTF-8 buffers with a trailing NUL plus an explicit
 * length, and string arrays go in as length-prefixed blocks. Results come back as native buffers
 * that the Take* readers copy into managed objects and then free. Each wrapper at the end follows
 * one order: encode its inputs, add a reference to the handle, pin the inputs, call the native
 * function, pass the status to Check, release the handle, and only then take the output buffer.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Calteto.Sheets.Internal;

/// <summary>
/// The raw P/Invoke surface over the calteto cdylib. Every value that crosses this seam is
/// caller-owned UTF-8 (marshalled as a byte pointer + length, never as .NET's own string) or a
/// length-prefixed block; nothing here knows the C# calling convention beyond that.
/// </summary>
internal static partial class CaltetoNative
{
    /// <summary>
    /// A static constructor runs before any static member of this class is used, so the resolver is
    /// registered before the first wrapper reaches a native call. The runtime allows only one
    /// import resolver per assembly, and a second SetDllImportResolver call for this assembly
    /// throws InvalidOperationException.
    /// </summary>
    static CaltetoNative()
    {
        // This resolver defers to the .NET runtime's own native library resolution unless the
        // `CALTETO_NATIVE_PATH` environment variable names the library explicitly.
        NativeLibrary.SetDllImportResolver(typeof(CaltetoNative).Assembly, Resolve);
    }

    /// <summary>
    /// The runtime consults this resolver for every DllImport in the whole assembly, not only for
    /// this class. Returning IntPtr.Zero hands the name back to the runtime's default search, and a
    /// non-zero handle is used as the loaded library.
    /// </summary>
    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        // Only the exact Lib name is intercepted; any other library name falls straight through to
        // default resolution.
        if (name != Lib)
        {
            return IntPtr.Zero; // not ours; let the runtime handle it.
        }

        // An explicitly configured path is used verbatim, and if it names a missing library
        // this fails fast rather than silently trying anywhere else.
        string? explicitPath = Environment.GetEnvironmentVariable(NativePathVariable);
        // An empty variable is treated the same as an unset one, so it still gets the default
        // probing.
        if (!string.IsNullOrEmpty(explicitPath))
        {
            // File.Exists resolves a relative path against the current working directory. A
            // missing file stops resolution here with a message that names the configured path.
            if (!File.Exists(explicitPath))
            {
                throw new DllNotFoundException(
                    "CALTETO_NATIVE_PATH names " + explicitPath + ", which does not exist");
            }
            // When the file exists but cannot be loaded, NativeLibrary.Load throws instead of
            // returning Zero, so there is no fallback to default probing in that case either.
            return NativeLibrary.Load(explicitPath);
        }

        // Otherwise let the runtime find the platform default ("calteto" + the OS's native library
        // extension) by the usual probing order.
        return IntPtr.Zero;
    }

    /// <summary>Reports whether the enforcement switch is set; any failure reads as off.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte EnforceQuery()
    {
        // A method marked UnmanagedCallersOnly can only be entered from native code through a
        // function pointer. An exception that escaped it would cross into native frames, so every
        // exception is caught and turned into a result.
        try
        {
            // The result is 1 only when the switch is defined and also set to true; an undefined
            // switch reads as 0. The result is a byte rather than a bool so it has a fixed
            // one-byte layout on the native side.
            return AppContext.TryGetSwitch(EnforceSwitch, out bool enforce) && enforce ? (byte)1 : (byte)0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Status 0 is success. 1 maps to CaltetoIoException, 2 to CaltetoFormulaException, and every
    /// other nonzero status to CaltetoException.
    /// </summary>
    private static void Check(int status)
    {
        // StatusOk returns at once without asking the library for an error message.
        if (status == StatusOk)
        {
            return;
        }
        // The message is read before the exception is built, so every exception type carries the
        // library's own last-error text. For example, status 2 yields a CaltetoFormulaException
        // with that text.
        string message = LastErrorMessage();
        throw status switch
        {
            StatusIo => new CaltetoIoException(message),
            StatusFormula => new CaltetoFormulaException(message),
            _ => new CaltetoException(message),
        };
    }

    private static unsafe string LastErrorMessage()
    {
        // The native call writes the message buffer into this local through the pointer.
        CaltetoBuf buf;
        // A failure here returns fixed text instead of going through Check. Check would call this
        // method again and could recurse without end.
        if (calteto_last_error_message(&buf) != StatusOk)
        {
            return "unknown native error";
        }
        // A null buffer pointer becomes an empty string, so Check never builds an exception with a
        // null message.
        return TakeString(buf) ?? string.Empty;
    }

    // ---------- UTF-8 marshalling ----------

    /// <summary>A managed string as a NUL-terminated UTF-8 buffer, for passing *in*.</summary>
    private static byte[]? Utf8Z(string? s)
    {
        // Null input returns a null array. A fixed statement turns that into a null pointer, and
        // Utf8Len turns it into length 0.
        if (s == null)
        {
            return null;
        }
        // One extra byte is reserved for the NUL. A new array is zero-filled, so that last byte is
        // already 0. For example, "é" encodes to 2 bytes, giving a 3-byte array.
        byte[] buf = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, buf, 0);
        return buf; // trailing 0 is the NUL
    }

    /// <summary>
    /// The NUL is excluded from the length: a 3-byte array for "é" gives 2. An empty string still
    /// has a non-null one-byte array and length 0, whereas null gives a null pointer and length 0.
    /// </summary>
    private static nuint Utf8Len(byte[]? z) => z == null ? 0 : (nuint)(z.Length - 1);

    /// <summary>
    /// Encodes a string array the way calteto_add_table's input block is documented: a u32 count,
    /// then for each string a 4-byte length followed by that many UTF-8 bytes (-1 = NULL).
    /// </summary>
    internal static byte[]? EncodeStrings(string[]? items)
    {
        // A null array yields a null block. The wrappers then pass a null pointer with length 0
        // rather than an empty block with a zero count.
        if (items == null)
        {
            return null;
        }
        // Two passes: size the buffer exactly, then write into it in place.
        int size = 4;
        // The first pass sizes the buffer exactly, so the second pass never needs to grow or trim
        // it.
        foreach (string s in items)
        {
            // A null element costs only its 4-byte length slot, because no payload bytes follow
            // it.
            size += 4 + (s == null ? 0 : Encoding.UTF8.GetByteCount(s));
        }
        byte[] b = new byte[size];
        // The count is the number of elements, null ones included, written little-endian at offset
        // 0.
        BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)items.Length);
        int at = 4;
        foreach (string s in items)
        {
            if (s == null)
            {
                // A null element is written as length -1 with no bytes after it. ReadStrings turns
                // any negative length back into a null element.
                BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), -1);
                at += 4;
            }
            else
            {
                // The payload is encoded first at at + 4, and the byte count it returns is then
                // written into the 4-byte slot in front of it. For ["ab", null] the size is 4 + 6
                // + 4 = 14, laid out as count 2, length 2, 'a', 'b', then -1.
                int n = Encoding.UTF8.GetBytes(s, 0, s.Length, b, at + 4);
                BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), n);
                at += 4 + n;
            }
        }
        // The block is self-describing, so callers pass its array length as the byte length
        // alongside the pointer.
        return b;
    }

    // ---------- native-buffer readers (always copy out, then free) ----------

    private static unsafe ReadOnlySpan<byte> View(CaltetoBuf b) =>
        new((void*)b.Ptr, checked((int)b.Len));

    /// <summary>
    /// A null pointer means there is no value and nothing to free. Otherwise the bytes are copied
    /// into a managed string and the native buffer is freed in finally. It is released exactly once
    /// even if decoding throws, so the same CaltetoBuf must never be taken twice.
    /// </summary>
    private static unsafe string? TakeString(CaltetoBuf b)
    {
        // The null check sits outside the try, so a buffer with no pointer is never passed to
        // calteto_buf_free.
        if (b.Ptr == null)
        {
            return null;
        }
        try
        {
            // View's checked cast throws OverflowException when Len exceeds int.MaxValue. That
            // happens inside the try, so the buffer is still freed.
            return Encoding.UTF8.GetString(View(b));
        }
        finally
        {
            // calteto_buf_free takes only the buffer and no handle, so freeing does not depend on
            // the workbook handle still being open.
            calteto_buf_free(b);
        }
    }

    /// <summary>
    /// Same null and freeing rules as TakeString, but the raw bytes are returned instead of decoded
    /// text.
    /// </summary>
    private static unsafe byte[]? TakeBytes(CaltetoBuf b)
    {
        if (b.Ptr == null)
        {
            return null;
        }
        try
        {
            // ToArray copies the bytes, so the returned array stays valid after the native memory
            // is freed below.
            return View(b).ToArray();
        }
        finally
        {
            calteto_buf_free(b);
        }
    }

    /// <summary>
    /// Reads the buffer as a packed sequence of little-endian 32-bit integers.
    /// </summary>
    private static unsafe int[]? TakeInts(CaltetoBuf b)
    {
        if (b.Ptr == null)
        {
            return null;
        }
        try
        {
            ReadOnlySpan<byte> v = View(b);
            // Integer division drops a trailing partial value: a 10-byte buffer yields 2 ints and
            // the last 2 bytes are ignored.
            int[] r = new int[v.Length / 4];
            for (int i = 0; i < r.Length; i++)
            {
                // BinaryPrimitives reads little-endian on any host and does not require aligned
                // memory.
                r[i] = BinaryPrimitives.ReadInt32LittleEndian(v[(i * 4)..]);
            }
            return r;
        }
        finally
        {
            calteto_buf_free(b);
        }
    }

    /// <summary>
    /// Reads the buffer as packed little-endian 64-bit doubles, for example 24 bytes giving 3
    /// values.
    /// </summary>
    private static unsafe double[]? TakeDoubles(CaltetoBuf b)
    {
        if (b.Ptr == null)
        {
            return null;
        }
        try
        {
            ReadOnlySpan<byte> v = View(b);
            // Trailing bytes that do not fill a whole 8-byte value are ignored.
            double[] r = new double[v.Length / 8];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = BinaryPrimitives.ReadDoubleLittleEndian(v[(i * 8)..]);
            }
            return r;
        }
        finally
        {
            calteto_buf_free(b);
        }
    }

    /// <summary>
    /// The buffer holds one string block in the same layout that EncodeStrings writes.
    /// </summary>
    private static unsafe string[]? TakeStrings(CaltetoBuf b)
    {
        if (b.Ptr == null)
        {
            return null;
        }
        try
        {
            ReadOnlySpan<byte> v = View(b);
            // Parsing starts at offset 0, and any bytes after the block's last string are ignored.
            int at = 0;
            return ReadStrings(v, ref at);
        }
        finally
        {
            calteto_buf_free(b);
        }
    }

    /// <summary>
    /// Parses one string block starting at at, and advances at past it so the caller can keep
    /// reading whatever follows.
    /// </summary>
    private static string[] ReadStrings(ReadOnlySpan<byte> v, ref int at)
    {
        // The checked cast makes a count above int.MaxValue throw OverflowException rather than
        // wrap to a negative array size.
        int count = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(v[at..]));
        at += 4;
        var r = new string[count];
        for (int i = 0; i < count; i++)
        {
            // Reading past the end of the span throws ArgumentOutOfRangeException, so a truncated
            // block fails instead of reading outside the buffer.
            int n = BinaryPrimitives.ReadInt32LittleEndian(v[at..]);
            at += 4;
            // Any negative length, not only -1, leaves the element null, because a new string
            // array starts with all nulls.
            if (n >= 0)
            {
                // For the 14 bytes EncodeStrings writes for ["ab", null], this decodes "ab" at
                // offset 8, leaves the second element null, and ends with at at 14.
                r[i] = Encoding.UTF8.GetString(v.Slice(at, n));
                at += n;
            }
        }
        return r;
    }

    /// <summary>
    /// Unlike the other readers, this one has no null result: the ValueBlock return type is
    /// non-nullable, so a missing buffer throws.
    /// </summary>
    private static unsafe ValueBlock TakeValues(CaltetoBuf b)
    {
        // The throw happens before the try, which is correct because a null pointer owns nothing
        // to free.
        if (b.Ptr == null)
        {
            throw new CaltetoException("native call returned no value block");
        }
        try
        {
            ReadOnlySpan<byte> v = View(b);
            // The value count n is read first and sizes both the kind bytes and the doubles that
            // follow.
            int n = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(v));
            // Each value has one kind byte, copied out so it outlives the buffer.
            byte[] kinds = v.Slice(4, n).ToArray();
            var nums = new double[n];
            // The doubles follow the kind bytes directly and are not aligned. With n = 2, the
            // kinds sit at offsets 4 and 5, the doubles at 6 and 14, and the string block starts
            // at 22.
            int at = 4 + n;
            for (int i = 0; i < n; i++)
            {
                nums[i] = BinaryPrimitives.ReadDoubleLittleEndian(v[at..]);
                at += 8;
            }
            // The trailing string block carries its own count, which ReadStrings reads. It does
            // not have to equal n.
            string[] strs = ReadStrings(v, ref at);
            return new ValueBlock(kinds, nums, strs);
        }
        finally
        {
            // The block is freed whether parsing succeeds or throws, and only after all three
            // arrays have been copied out.
            calteto_buf_free(b);
        }
    }
    // ----- Functions (each marshals caller UTF-8 in, takes its own result out, frees native memory; Check on status) -----

        /// <summary>Function <c>calteto_active_cell</c>.</summary>
        internal static unsafe string? ActiveCell(NativeHandle handle, int sheet) { CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_active_cell(handle.Value, sheet, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeString(outVal); }
        /// <summary>Function <c>calteto_active_sheet</c>.</summary>
        internal static unsafe int ActiveSheet(NativeHandle handle) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_active_sheet(handle.Value, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_chart</c>.</summary>
        internal static unsafe void AddChart(NativeHandle handle, int sheet, string json) { byte[]? jsonZ = Utf8Z(json); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* jsonPtr = jsonZ) { Check(calteto_add_chart(handle.Value, sheet, jsonPtr, Utf8Len(jsonZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_chart_sheet</c>.</summary>
        internal static unsafe int AddChartSheet(NativeHandle handle, string name, string json) { byte[]? nameZ = Utf8Z(name); byte[]? jsonZ = Utf8Z(json); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* jsonPtr = jsonZ) { Check(calteto_add_chart_sheet(handle.Value, namePtr, Utf8Len(nameZ), jsonPtr, Utf8Len(jsonZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_checkbox</c>.</summary>
        internal static unsafe void AddCheckbox(NativeHandle handle, int sheet, string name, int fromRow, int fromCol, int toRow, int toCol, string linkedCell) { byte[]? nameZ = Utf8Z(name); byte[]? linkedCellZ = Utf8Z(linkedCell); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* linkedCellPtr = linkedCellZ) { Check(calteto_add_checkbox(handle.Value, sheet, namePtr, Utf8Len(nameZ), fromRow, fromCol, toRow, toCol, linkedCellPtr, Utf8Len(linkedCellZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_col_page_break</c>.</summary>
        internal static void AddColPageBreak(NativeHandle handle, int sheet, int col) { bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_add_col_page_break(handle.Value, sheet, col)); } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_conditional_format</c>.</summary>
        internal static unsafe void AddConditionalFormat(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string json) { byte[]? jsonZ = Utf8Z(json); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* jsonPtr = jsonZ) { Check(calteto_add_conditional_format(handle.Value, sheet, r1, c1, r2, c2, jsonPtr, Utf8Len(jsonZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_connector</c>.</summary>
        internal static unsafe void AddConnector(NativeHandle handle, int sheet, string preset, int r1, int c1, int r2, int c2) { byte[]? presetZ = Utf8Z(preset); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* presetPtr = presetZ) { Check(calteto_add_connector(handle.Value, sheet, presetPtr, Utf8Len(presetZ), r1, c1, r2, c2)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_form_control</c>.</summary>
        internal static unsafe int AddFormControl(NativeHandle handle, int sheet, string json) { byte[]? jsonZ = Utf8Z(json); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* jsonPtr = jsonZ) { Check(calteto_add_form_control(handle.Value, sheet, jsonPtr, Utf8Len(jsonZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_linked_picture</c>.</summary>
        internal static unsafe int AddLinkedPicture(NativeHandle handle, int sheet, string target, string format, int r1, int c1, int r2, int c2) { byte[]? targetZ = Utf8Z(target); byte[]? formatZ = Utf8Z(format); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* targetPtr = targetZ) fixed (byte* formatPtr = formatZ) { Check(calteto_add_linked_picture(handle.Value, sheet, targetPtr, Utf8Len(targetZ), formatPtr, Utf8Len(formatZ), r1, c1, r2, c2, &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_name</c>.</summary>
        internal static unsafe void AddName(NativeHandle handle, string name, string formula, int scope) { byte[]? nameZ = Utf8Z(name); byte[]? formulaZ = Utf8Z(formula); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* formulaPtr = formulaZ) { Check(calteto_add_name(handle.Value, namePtr, Utf8Len(nameZ), formulaPtr, Utf8Len(formulaZ), scope)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_ole</c>.</summary>
        internal static unsafe int AddOle(NativeHandle handle, string name, string progId, byte[] data) { byte[]? nameZ = Utf8Z(name); byte[]? progIdZ = Utf8Z(progId); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* progIdPtr = progIdZ) fixed (byte* dataPtr = data) { Check(calteto_add_ole(handle.Value, namePtr, Utf8Len(nameZ), progIdPtr, Utf8Len(progIdZ), dataPtr, (nuint)(data != null ? data.Length : 0), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_picture</c>.</summary>
        internal static unsafe void AddPicture(NativeHandle handle, int sheet, byte[] data, string format, int fromRow, int fromCol, int toRow, int toCol) { byte[]? formatZ = Utf8Z(format); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* dataPtr = data) fixed (byte* formatPtr = formatZ) { Check(calteto_add_picture(handle.Value, sheet, dataPtr, (nuint)(data != null ? data.Length : 0), formatPtr, Utf8Len(formatZ), fromRow, fromCol, toRow, toCol)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_picture_full</c>.</summary>
        internal static unsafe void AddPictureFull(NativeHandle handle, int sheet, byte[] data, string format, int fromRow, int fromCol, int fromRowOffset, int fromColOffset, int toRow, int toCol, int toRowOffset, int toColOffset) { byte[]? formatZ = Utf8Z(format); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* dataPtr = data) fixed (byte* formatPtr = formatZ) { Check(calteto_add_picture_full(handle.Value, sheet, dataPtr, (nuint)(data != null ? data.Length : 0), formatPtr, Utf8Len(formatZ), fromRow, fromCol, fromRowOffset, fromColOffset, toRow, toCol, toRowOffset, toColOffset)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_pivot_chart</c>.</summary>
        internal static unsafe int AddPivotChart(NativeHandle handle, int sheet, int pivotIndex, string chartType, int fromRow, int fromCol, int toRow, int toCol) { byte[]? chartTypeZ = Utf8Z(chartType); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* chartTypePtr = chartTypeZ) { Check(calteto_add_pivot_chart(handle.Value, sheet, pivotIndex, chartTypePtr, Utf8Len(chartTypeZ), fromRow, fromCol, toRow, toCol, &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_pivot_table</c>.</summary>
        internal static unsafe void AddPivotTable(NativeHandle handle, int sheet, string name, string location, string source) { byte[]? nameZ = Utf8Z(name); byte[]? locationZ = Utf8Z(location); byte[]? sourceZ = Utf8Z(source); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* locationPtr = locationZ) fixed (byte* sourcePtr = sourceZ) { Check(calteto_add_pivot_table(handle.Value, sheet, namePtr, Utf8Len(nameZ), locationPtr, Utf8Len(locationZ), sourcePtr, Utf8Len(sourceZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_protected_range</c>.</summary>
        internal static unsafe bool AddProtectedRange(NativeHandle handle, int sheet, string name, string sqref, string password) { byte[]? nameZ = Utf8Z(name); byte[]? sqrefZ = Utf8Z(sqref); byte[]? passwordZ = Utf8Z(password); byte outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* sqrefPtr = sqrefZ) fixed (byte* passwordPtr = passwordZ) { Check(calteto_add_protected_range(handle.Value, sheet, namePtr, Utf8Len(nameZ), sqrefPtr, Utf8Len(sqrefZ), passwordPtr, Utf8Len(passwordZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal != 0; }
        /// <summary>Function <c>calteto_add_row_page_break</c>.</summary>
        internal static void AddRowPageBreak(NativeHandle handle, int sheet, int row) { bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_add_row_page_break(handle.Value, sheet, row)); } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_scenario</c>; cells and values cross as string blocks.</summary>
        internal static unsafe int AddScenario(NativeHandle handle, int sheet, string name, string[] cells, string[] values) { byte[]? nameZ = Utf8Z(name); byte[]? cellsBlock = EncodeStrings(cells); byte[]? valuesBlock = EncodeStrings(values); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* cellsPtr = cellsBlock) fixed (byte* valuesPtr = valuesBlock) { Check(calteto_add_scenario(handle.Value, sheet, namePtr, Utf8Len(nameZ), cellsPtr, (UIntPtr)(cellsBlock?.Length ?? 0), valuesPtr, (UIntPtr)(valuesBlock?.Length ?? 0), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_shape</c>.</summary>
        internal static unsafe void AddShape(NativeHandle handle, int sheet, string shapeType, string text, int r1, int c1, int r2, int c2) { byte[]? shapeTypeZ = Utf8Z(shapeType); byte[]? textZ = Utf8Z(text); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* shapeTypePtr = shapeTypeZ) fixed (byte* textPtr = textZ) { Check(calteto_add_shape(handle.Value, sheet, shapeTypePtr, Utf8Len(shapeTypeZ), textPtr, Utf8Len(textZ), r1, c1, r2, c2)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_slicer</c>.</summary>
        internal static unsafe void AddSlicer(NativeHandle handle, string name, string source) { byte[]? nameZ = Utf8Z(name); byte[]? sourceZ = Utf8Z(source); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* sourcePtr = sourceZ) { Check(calteto_add_slicer(handle.Value, namePtr, Utf8Len(nameZ), sourcePtr, Utf8Len(sourceZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_slicer_anchored</c>.</summary>
        internal static unsafe void AddSlicerAnchored(NativeHandle handle, string name, string source, string pivotTable, string cacheName, int sheet, int row, int col, int endRow, int endCol) { byte[]? nameZ = Utf8Z(name); byte[]? sourceZ = Utf8Z(source); byte[]? pivotTableZ = Utf8Z(pivotTable); byte[]? cacheNameZ = Utf8Z(cacheName); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* sourcePtr = sourceZ) fixed (byte* pivotTablePtr = pivotTableZ) fixed (byte* cacheNamePtr = cacheNameZ) { Check(calteto_add_slicer_anchored(handle.Value, namePtr, Utf8Len(nameZ), sourcePtr, Utf8Len(sourceZ), pivotTablePtr, Utf8Len(pivotTableZ), cacheNamePtr, Utf8Len(cacheNameZ), sheet, row, col, endRow, endCol)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_sparkline</c>.</summary>
        internal static unsafe void AddSparkline(NativeHandle handle, int sheet, string type, string dataRef, string locationRef) { byte[]? typeZ = Utf8Z(type); byte[]? dataRefZ = Utf8Z(dataRef); byte[]? locationRefZ = Utf8Z(locationRef); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* typePtr = typeZ) fixed (byte* dataRefPtr = dataRefZ) fixed (byte* locationRefPtr = locationRefZ) { Check(calteto_add_sparkline(handle.Value, sheet, typePtr, Utf8Len(typeZ), dataRefPtr, Utf8Len(dataRefZ), locationRefPtr, Utf8Len(locationRefZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_table</c>.</summary>
        internal static unsafe int AddTable(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string name, string[] columns) { byte[]? nameZ = Utf8Z(name); byte[]? columnsEnc = EncodeStrings(columns); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* columnsPtr = columnsEnc) { Check(calteto_add_table(handle.Value, sheet, r1, c1, r2, c2, namePtr, Utf8Len(nameZ), columnsPtr, (nuint)(columnsEnc != null ? columnsEnc.Length : 0), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_table_from_range</c>.</summary>
        internal static unsafe int AddTableFromRange(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string name) { byte[]? nameZ = Utf8Z(name); int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) { Check(calteto_add_table_from_range(handle.Value, sheet, r1, c1, r2, c2, namePtr, Utf8Len(nameZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_add_text_box</c>.</summary>
        internal static unsafe void AddTextBox(NativeHandle handle, int sheet, string text, int r1, int c1, int r2, int c2) { byte[]? textZ = Utf8Z(text); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* textPtr = textZ) { Check(calteto_add_text_box(handle.Value, sheet, textPtr, Utf8Len(textZ), r1, c1, r2, c2)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_threaded_comment</c>.</summary>
        internal static unsafe string? AddThreadedComment(NativeHandle handle, int sheet, int row, int col, string author, string text) { byte[]? authorZ = Utf8Z(author); byte[]? textZ = Utf8Z(text); CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* authorPtr = authorZ) fixed (byte* textPtr = textZ) { Check(calteto_add_threaded_comment(handle.Value, sheet, row, col, authorPtr, Utf8Len(authorZ), textPtr, Utf8Len(textZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeString(outVal); }
        /// <summary>Function <c>calteto_add_threaded_reply</c>.</summary>
        internal static unsafe string? AddThreadedReply(NativeHandle handle, int sheet, string parentId, string author, string text) { byte[]? parentIdZ = Utf8Z(parentId); byte[]? authorZ = Utf8Z(author); byte[]? textZ = Utf8Z(text); CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* parentIdPtr = parentIdZ) fixed (byte* authorPtr = authorZ) fixed (byte* textPtr = textZ) { Check(calteto_add_threaded_reply(handle.Value, sheet, parentIdPtr, Utf8Len(parentIdZ), authorPtr, Utf8Len(authorZ), textPtr, Utf8Len(textZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeString(outVal); }
        /// <summary>Function <c>calteto_add_timeline</c>.</summary>
        internal static unsafe void AddTimeline(NativeHandle handle, string name, string source, string dateField) { byte[]? nameZ = Utf8Z(name); byte[]? sourceZ = Utf8Z(source); byte[]? dateFieldZ = Utf8Z(dateField); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* sourcePtr = sourceZ) fixed (byte* dateFieldPtr = dateFieldZ) { Check(calteto_add_timeline(handle.Value, namePtr, Utf8Len(nameZ), sourcePtr, Utf8Len(sourceZ), dateFieldPtr, Utf8Len(dateFieldZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_timeline_anchored</c>.</summary>
        internal static unsafe void AddTimelineAnchored(NativeHandle handle, string name, string source, string dateField, int sheet, int row, int col, int endRow, int endCol) { byte[]? nameZ = Utf8Z(name); byte[]? sourceZ = Utf8Z(source); byte[]? dateFieldZ = Utf8Z(dateField); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* namePtr = nameZ) fixed (byte* sourcePtr = sourceZ) fixed (byte* dateFieldPtr = dateFieldZ) { Check(calteto_add_timeline_anchored(handle.Value, namePtr, Utf8Len(nameZ), sourcePtr, Utf8Len(sourceZ), dateFieldPtr, Utf8Len(dateFieldZ), sheet, row, col, endRow, endCol)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_add_validation</c>.</summary>
        internal static unsafe void AddValidation(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string json) { byte[]? jsonZ = Utf8Z(json); bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* jsonPtr = jsonZ) { Check(calteto_add_validation(handle.Value, sheet, r1, c1, r2, c2, jsonPtr, Utf8Len(jsonZ))); } } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_advanced_filter_copy_to</c>.</summary>
        internal static unsafe int AdvancedFilterCopyTo(NativeHandle handle, int sheet, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, int destRow, int destCol, bool uniqueOnly) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_advanced_filter_copy_to(handle.Value, sheet, lr1, lc1, lr2, lc2, cr1, cc1, cr2, cc2, destRow, destCol, (byte)(uniqueOnly ? 1 : 0), &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_anchor_ole</c>.</summary>
        internal static unsafe bool AnchorOle(NativeHandle handle, int sheet, int objectIndex, byte[] iconData, string iconFormat, int fromRow, int fromCol, int toRow, int toCol) { byte[]? iconFormatZ = Utf8Z(iconFormat); byte outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* iconDataPtr = iconData) fixed (byte* iconFormatPtr = iconFormatZ) { Check(calteto_anchor_ole(handle.Value, sheet, objectIndex, iconDataPtr, (nuint)(iconData != null ? iconData.Length : 0), iconFormatPtr, Utf8Len(iconFormatZ), fromRow, fromCol, toRow, toCol, &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal != 0; }
        /// <summary>Function <c>calteto_apply_advanced_filter</c>.</summary>
        internal static unsafe int ApplyAdvancedFilter(NativeHandle handle, int sheet, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, bool uniqueOnly) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_apply_advanced_filter(handle.Value, sheet, lr1, lc1, lr2, lc2, cr1, cc1, cr2, cc2, (byte)(uniqueOnly ? 1 : 0), &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_apply_auto_filter</c>.</summary>
        internal static unsafe int ApplyAutoFilter(NativeHandle handle, int sheet) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_apply_auto_filter(handle.Value, sheet, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_apply_subtotals</c>.</summary>
        internal static unsafe int ApplySubtotals(NativeHandle handle, int sheet, int firstRow, int lastRow, int groupCol, int funcCode, int[] subtotalCols, bool hasHeaders) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (int* subtotalColsPtr = subtotalCols) { Check(calteto_apply_subtotals(handle.Value, sheet, firstRow, lastRow, groupCol, funcCode, subtotalColsPtr, (nuint)(subtotalCols != null ? subtotalCols.Length : 0), (byte)(hasHeaders ? 1 : 0), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_auto_expand_tables</c>.</summary>
        internal static unsafe bool AutoExpandTables(NativeHandle handle, int sheet, int row, int col, string typedText) { byte[]? typedTextZ = Utf8Z(typedText); byte outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); fixed (byte* typedTextPtr = typedTextZ) { Check(calteto_auto_expand_tables(handle.Value, sheet, row, col, typedTextPtr, Utf8Len(typedTextZ), &outVal)); } } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal != 0; }
        /// <summary>Function <c>calteto_auto_fill</c>.</summary>
        internal static unsafe bool AutoFill(NativeHandle handle, int sheet, int sr1, int sc1, int sr2, int sc2, int dr1, int dc1, int dr2, int dc2) { byte outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_auto_fill(handle.Value, sheet, sr1, sc1, sr2, sc2, dr1, dc1, dr2, dc2, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal != 0; }
        /// <summary>Function <c>calteto_auto_filter_range</c>.</summary>
        internal static unsafe int[]? AutoFilterRange(NativeHandle handle, int sheet) { CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_auto_filter_range(handle.Value, sheet, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeInts(outVal); }
        /// <summary>Function <c>calteto_auto_fit_column</c>.</summary>
        internal static void AutoFitColumn(NativeHandle handle, int sheet, int col) { bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_auto_fit_column(handle.Value, sheet, col)); } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_auto_fit_row</c>.</summary>
        internal static void AutoFitRow(NativeHandle handle, int sheet, int row) { bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_auto_fit_row(handle.Value, sheet, row)); } finally { if (lockTaken) { handle.DangerousRelease(); } } }
        /// <summary>Function <c>calteto_auto_merge_range</c>.</summary>
        internal static unsafe int AutoMergeRange(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, bool horizontal) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_auto_merge_range(handle.Value, sheet, r1, c1, r2, c2, (byte)(horizontal ? 1 : 0), &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_calc_mode</c>.</summary>
        internal static unsafe int CalcMode(NativeHandle handle) { int outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_calc_mode(handle.Value, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return outVal; }
        /// <summary>Function <c>calteto_cell_all_dependents</c>.</summary>
        internal static unsafe int[]? CellAllDependents(NativeHandle handle, int sheet, int row, int col) { CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_cell_all_dependents(handle.Value, sheet, row, col, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeInts(outVal); }
        /// <summary>Function <c>calteto_cell_dependents</c>.</summary>
        internal static unsafe int[]? CellDependents(NativeHandle handle, int sheet, int row, int col) { CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_cell_dependents(handle.Value, sheet, row, col, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeInts(outVal); }
        /// <summary>Function <c>calteto_cell_formatted_text</c>.</summary>
        internal static unsafe string? CellFormattedText(NativeHandle handle, int sheet, int row, int col) { CaltetoBuf outVal; bool lockTaken = false; try { handle.DangerousAddRef(ref lockTaken); Check(calteto_cell_formatted_text(handle.Value, sheet, row, col, &outVal)); } finally { if (lockTaken) { handle.DangerousRelease(); } } return TakeString(outVal); }
}
