/*
 * Wraps the calteto_* native entry points for sheet view flags, signing, slicers, sorting,
 * streamed writing, tables, themes, timelines, protection passwords, chart and style updates, and
 * user-defined functions. Each wrapper that receives a NativeHandle follows the same order: it
 * encodes string inputs with Utf8Z, takes a reference with DangerousAddRef, pins arrays with
 * fixed, calls the native function, passes the status to Check, and releases the reference in
 * finally. Outputs are then turned into managed values: byte flags become bool when nonzero, and
 * CaltetoBuf records become strings, string arrays, ints or bytes through the Take helpers.
 * StreamCreate, StreamClose, Version and UnregisterUdfNames call native code without any handle
 * reference counting. UdfCallback runs the other way: native code calls it with a GCHandle cookie,
 * it dispatches to a UdfFunctions table, and it returns the encoded result through
 * calteto_udf_set_result.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Calteto.Sheets.Internal;

/// <summary>The only place where C <c>CaltetoBuf</c> records and UTF-8 are interpreted. Everything
/// else deals in owned C# strings and numeric arrays, so ownership stays visible exactly once.</summary>
internal static partial class CaltetoNative
{
    /// <summary>
    /// Reads one per-sheet flag. The sheet index goes to the engine unchanged, and no range check
    /// is done on this side.
    /// </summary>
    internal static unsafe bool ShowFormulas(NativeHandle handle, int sheet)
    {
        // The engine writes a single byte into raw. It is read only after Check has returned, and
        // any nonzero value counts as true, so 1 and 255 both give true.
        byte raw;
        // lockTaken starts false. If DangerousAddRef throws before it increments the count, the
        // finally block then skips DangerousRelease and does not unbalance the handle's reference
        // count.
        bool lockTaken = false;
        try
        {
            // While the reference is held, the SafeHandle cannot be released by another thread, so
            // handle.Value stays valid for the whole native call.
            handle.DangerousAddRef(ref lockTaken);
            // Check is inside the try block, so if it throws on a failing status, the finally
            // block still drops the reference.
            Check(calteto_show_formulas(handle.Value, sheet, &raw));
        }
        finally
        {
            // The reference is released only when the matching AddRef succeeded.
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Uses the same read-a-byte pattern as ShowFormulas; only the native entry point differs.
    /// </summary>
    internal static unsafe bool ShowGridlines(NativeHandle handle, int sheet)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_show_gridlines(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Another single-byte flag read, converted to bool by testing for nonzero.
    /// </summary>
    internal static unsafe bool ShowRowColHeaders(NativeHandle handle, int sheet)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_show_row_col_headers(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Takes a scenario index as well as the sheet, and both are forwarded unchanged. The result is
    /// the engine's byte flag as a bool.
    /// </summary>
    internal static unsafe bool ShowScenario(NativeHandle handle, int sheet, int index)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_show_scenario(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Uses the same flag pattern; a value such as 0 maps to false and anything else to true.
    /// </summary>
    internal static unsafe bool ShowZeros(NativeHandle handle, int sheet)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_show_zeros(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Both spans cross with their byte counts. The signed package comes back as bytes, taken
    /// after the handle reference is dropped.
    /// </summary>
    internal static unsafe byte[] SignSaveBytes(NativeHandle handle, byte[] privateKey, byte[] certificate)
    {
        // The CaltetoBuf record is filled by the native call and only read after the reference is
        // gone.
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            // Both arrays stay pinned for the duration of the native call. An empty array pins to
            // a null pointer and is sent with length 0.
            fixed (byte* pKey = privateKey)
            fixed (byte* pCert = certificate)
            {
                // Each length is passed as nuint beside its pointer, so the engine reads exactly
                // privateKey.Length and certificate.Length bytes.
                Check(calteto_sign_save_bytes(handle.Value, pKey, (nuint)privateKey.Length, pCert, (nuint)certificate.Length, &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        // If TakeBytes yields null, an empty array is returned instead, so callers never receive
        // null here.
        return TakeBytes(raw) ?? [];
    }

    /// <summary>
    /// Returns the engine's signature description as a string decoded from the returned buffer.
    /// </summary>
    internal static unsafe string Signatures(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_signatures(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        // As in SignSaveBytes, the buffer is converted only after the finally block has released
        // the handle reference.
        return TakeString(raw);
    }

    /// <summary>
    /// The count is the int the engine writes; no conversion is applied.
    /// </summary>
    internal static unsafe int SlicerCount(NativeHandle handle)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_slicer_count(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    internal static unsafe string[] SlicerSelection(NativeHandle handle, string name)
    {
        // The name is encoded before the reference is taken, so an encoding failure throws while
        // there is still nothing to release.
        byte[] nameBytes = Utf8Z(name);
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pName = nameBytes)
            {
                // The pointer travels together with the byte count from Utf8Len rather than alone.
                Check(calteto_slicer_selection(handle.Value, pName, Utf8Len(nameBytes), &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        // TakeStrings turns the returned buffer into a string array after the reference is
        // dropped.
        return TakeStrings(raw);
    }

    /// <summary>
    /// The JSON text is returned as a string; it is not parsed in this method.
    /// </summary>
    internal static unsafe string SlicersJson(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_slicers_json(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Per-sheet count, read the same way as SlicerCount.
    /// </summary>
    internal static unsafe int SmartArtCount(NativeHandle handle, int sheet)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_smart_art_count(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Returns per-sheet JSON text, decoded from the buffer after release.
    /// </summary>
    internal static unsafe string SmartArtsJson(NativeHandle handle, int sheet)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_smart_arts_json(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Sorts the rectangle given by r1,c1 to r2,c2 on the listed key columns. The key ints are sent
    /// as a pointer and a count.
    /// </summary>
    internal static unsafe void Sort(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, int[] keys, bool caseSensitive)
    {
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            // A null or empty keys array pins to a null pointer, which pairs with the length 0
            // computed below.
            fixed (int* pKeys = keys)
            {
                // For example, keys = {0, 2} sends a count of 2 and keys = null sends 0.
                // caseSensitive is sent as byte 1 or 0.
                Check(calteto_sort(handle.Value, sheet, r1, c1, r2, c2, pKeys, (nuint)(keys == null ? 0 : keys.Length), caseSensitive ? (byte)1 : (byte)0));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Takes the sort keys as JSON text instead of an int array, and adds a byColumns flag sent as
    /// a byte.
    /// </summary>
    internal static unsafe void SortEx(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string keysJson, bool caseSensitive, bool byColumns)
    {
        byte[] jsonBytes = Utf8Z(keysJson);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pJson = jsonBytes)
            {
                // Both flags are encoded separately as 1 or 0, in the order caseSensitive then
                // byColumns.
                Check(calteto_sort_ex(handle.Value, sheet, r1, c1, r2, c2, pJson, Utf8Len(jsonBytes), caseSensitive ? (byte)1 : (byte)0, byColumns ? (byte)1 : (byte)0));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Sorts by colour, with the colour strings packed into one encoded block by EncodeStrings.
    /// </summary>
    internal static unsafe void SortRangeByColor(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, int sortColIndex, string[] colors, bool cellColor, bool hasHeader)
    {
        // The block is built before AddRef, so a failure while encoding takes no reference.
        byte[] enc = EncodeStrings(colors);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pEnc = enc)
            {
                // A null block is sent as a null pointer with length 0. cellColor and hasHeader
                // each become a 1/0 byte.
                Check(calteto_sort_range_by_color(handle.Value, sheet, r1, c1, r2, c2, sortColIndex, pEnc, (nuint)(enc == null ? 0 : enc.Length), cellColor ? (byte)1 : (byte)0, hasHeader ? (byte)1 : (byte)0));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Returns the int the engine reports for the sheet, unchanged.
    /// </summary>
    internal static unsafe int SourceSheetId(NativeHandle handle, int sheet)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_source_sheet_id(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Per-sheet count; pairs with SparklineGroupInfo, which takes an index.
    /// </summary>
    internal static unsafe int SparklineGroupCount(NativeHandle handle, int sheet)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_sparkline_group_count(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Returns the group description as a string for the given sheet and index.
    /// </summary>
    internal static unsafe string SparklineGroupInfo(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_sparkline_group_info(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Returns the engine's int array for the cell at row,col, decoded by TakeInts.
    /// </summary>
    internal static unsafe int[] SpillRange(NativeHandle handle, int sheet, int row, int col)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_spill_range(handle.Value, sheet, row, col, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(raw);
    }

    /// <summary>
    /// Returns the pane values as ints. How many ints come back is whatever the buffer holds.
    /// </summary>
    internal static unsafe int[] SplitPanes(NativeHandle handle, int sheet)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_split_panes(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(raw);
    }

    /// <summary>
    /// The number format crosses as UTF-8 with its byte count. bold and italic are each sent as a
    /// 1/0 byte, and the engine's int result is returned.
    /// </summary>
    internal static unsafe int StreamAddStyle(NativeHandle handle, string numberFormat, bool bold, bool italic)
    {
        byte[] numberFormatBytes = Utf8Z(numberFormat);
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pNumberFormat = numberFormatBytes)
            {
                Check(calteto_stream_add_style(handle.Value, pNumberFormat, Utf8Len(numberFormatBytes), bold ? (byte)1 : (byte)0, italic ? (byte)1 : (byte)0, &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Takes a raw long rather than a NativeHandle, so there is no reference counting around this
    /// call.
    /// </summary>
    internal static void StreamClose(long handle) => Check(calteto_stream_close(handle));

    /// <summary>
    /// No NativeHandle exists at this point, so only the path bytes are pinned. The engine writes
    /// the new long value into raw.
    /// </summary>
    internal static unsafe long StreamCreate(string path)
    {
        byte[] pathBytes = Utf8Z(path);
        long raw;
        fixed (byte* pPath = pathBytes)
        {
            Check(calteto_stream_create(pPath, Utf8Len(pathBytes), &raw));
        }
        return raw;
    }

    /// <summary>
    /// No pointers are involved, so this method needs no unsafe context; it only takes the
    /// reference around the call.
    /// </summary>
    internal static void StreamFinish(NativeHandle handle)
    {
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_stream_finish(handle.Value));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Sends the sheet name as UTF-8 bytes with their Utf8Len count.
    /// </summary>
    internal static unsafe void StreamStartSheet(NativeHandle handle, string name)
    {
        byte[] nameBytes = Utf8Z(name);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pName = nameBytes)
            {
                Check(calteto_stream_start_sheet(handle.Value, pName, Utf8Len(nameBytes)));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// meta holds three ints per cell and the payloads are consumed in cell order; the arrays are
    /// reused, so only the first cellCount cells are live and the rest is ignored by the engine.
    /// </summary>
    internal static unsafe void StreamWriteRow(NativeHandle handle, int row, int[] meta, double[] numbers, string?[] strings, int cellCount)
    {
        // The whole strings array is encoded, and the result may be null. A null block is sent as
        // a null pointer with length 0.
        byte[]? stringBlock = EncodeStrings(strings);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            // All three buffers are pinned together for the single native call.
            fixed (int* pMeta = meta)
            fixed (double* pNumbers = numbers)
            fixed (byte* pStrings = stringBlock)
            {
                // The full array lengths go with cellCount. For example, with meta of length 30
                // and cellCount 2, only meta[0..5] (two cells times three ints) describe live
                // cells.
                Check(calteto_stream_write_row(handle.Value, row, pMeta, (nuint)meta.Length, pNumbers, (nuint)numbers.Length,
                    pStrings, (nuint)(stringBlock?.Length ?? 0), cellCount));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Returns the engine's per-sheet byte flag as a bool.
    /// </summary>
    internal static unsafe bool SummaryBelow(NativeHandle handle, int sheet)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_summary_below(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Uses the same flag pattern as SummaryBelow.
    /// </summary>
    internal static unsafe bool SummaryRight(NativeHandle handle, int sheet)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_summary_right(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Returns the column names of the table at index on the sheet, decoded by TakeStrings.
    /// </summary>
    internal static unsafe string[] TableColumns(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_table_columns(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeStrings(raw);
    }

    /// <summary>
    /// Count of tables on the sheet; the index methods below take values from it.
    /// </summary>
    internal static unsafe int TableCount(NativeHandle handle, int sheet)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_table_count(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Returns the table's description text for the given index.
    /// </summary>
    internal static unsafe string TableInfo(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_table_info(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Returns the name string from the engine's buffer.
    /// </summary>
    internal static unsafe string TableName(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_table_name(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Returns the table's range as an int array from TakeInts.
    /// </summary>
    internal static unsafe int[] TableRange(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_table_range(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(raw);
    }

    /// <summary>
    /// Splits rows r1 to r2 of column col, writing from destRow,destCol. The delimiters cross as a
    /// UTF-8 string, consecutiveAsOne as a byte, and the engine's int result is returned.
    /// </summary>
    internal static unsafe int TextToColumns(NativeHandle handle, int sheet, int r1, int col, int r2, int destRow, int destCol, string delimiters, bool consecutiveAsOne)
    {
        byte[] delimitersBytes = Utf8Z(delimiters);
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pDelimiters = delimitersBytes)
            {
                Check(calteto_text_to_columns(handle.Value, sheet, r1, col, r2, destRow, destCol, pDelimiters, Utf8Len(delimitersBytes), consecutiveAsOne ? (byte)1 : (byte)0, &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Takes no sheet argument; the colours come back as a string array.
    /// </summary>
    internal static unsafe string[] ThemeColors(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_theme_colors(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeStrings(raw);
    }

    /// <summary>
    /// Returns workbook-level font strings, converted the same way as ThemeColors.
    /// </summary>
    internal static unsafe string[] ThemeFonts(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_theme_fonts(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeStrings(raw);
    }

    /// <summary>
    /// Returns the comment thread text for one cell, addressed by sheet, row and col.
    /// </summary>
    internal static unsafe string ThreadedComments(NativeHandle handle, int sheet, int row, int col)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_threaded_comments(handle.Value, sheet, row, col, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Count of timelines, read as a workbook-level int.
    /// </summary>
    internal static unsafe int TimelineCount(NativeHandle handle)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_timeline_count(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// start picks which bound the engine reports and is sent as a 1/0 byte. The double it writes
    /// is returned as is.
    /// </summary>
    internal static unsafe double TimelineRangeBound(NativeHandle handle, string name, bool start)
    {
        byte[] nameBytes = Utf8Z(name);
        double raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pName = nameBytes)
            {
                Check(calteto_timeline_range_bound(handle.Value, pName, Utf8Len(nameBytes), start ? (byte)1 : (byte)0, &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Returns the timelines JSON text decoded from the returned buffer.
    /// </summary>
    internal static unsafe string TimelinesJson(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_timelines_json(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Returns the engine's byte as a bool, where nonzero means true.
    /// </summary>
    internal static unsafe bool UngroupShapes(NativeHandle handle, int sheet, int index)
    {
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_ungroup_shapes(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Passes no buffers, so no unsafe context or pinning is needed.
    /// </summary>
    internal static void UnmergeRegion(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2)
    {
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_unmerge_region(handle.Value, sheet, r1, c1, r2, c2));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Takes no password, unlike UnprotectSheetVerify below.
    /// </summary>
    internal static void UnprotectSheet(NativeHandle handle, int sheet)
    {
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_unprotect_sheet(handle.Value, sheet));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The password crosses as UTF-8 bytes, and the engine's byte flag becomes the bool result.
    /// </summary>
    internal static unsafe bool UnprotectSheetVerify(NativeHandle handle, int sheet, string password)
    {
        byte[] passwordBytes = Utf8Z(password);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pPassword = passwordBytes)
            {
                Check(calteto_unprotect_sheet_verify(handle.Value, sheet, pPassword, Utf8Len(passwordBytes), &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// The workbook-level variant, with no sheet index; any nonzero byte from the engine gives
    /// true.
    /// </summary>
    internal static unsafe bool UnprotectWorkbook(NativeHandle handle, string password)
    {
        byte[] passwordBytes = Utf8Z(password);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pPassword = passwordBytes)
            {
                Check(calteto_unprotect_workbook(handle.Value, pPassword, Utf8Len(passwordBytes), &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// The JSON is sent as UTF-8 bytes with their count. No result is read back; only Check sees
    /// the status.
    /// </summary>
    internal static unsafe void UpdateChart(NativeHandle handle, int sheet, int index, string json)
    {
        byte[] jsonBytes = Utf8Z(json);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pJson = jsonBytes)
            {
                Check(calteto_update_chart(handle.Value, sheet, index, pJson, Utf8Len(jsonBytes)));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Addresses the chart by index alone, with no sheet argument.
    /// </summary>
    internal static unsafe void UpdateChartSheetChart(NativeHandle handle, int index, string json)
    {
        byte[] jsonBytes = Utf8Z(json);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pJson = jsonBytes)
            {
                Check(calteto_update_chart_sheet_chart(handle.Value, index, pJson, Utf8Len(jsonBytes)));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Unlike UpdateChart, reads back a byte flag and returns it as a bool.
    /// </summary>
    internal static unsafe bool UpdateFormControl(NativeHandle handle, int sheet, int index, string json)
    {
        byte[] jsonBytes = Utf8Z(json);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pJson = jsonBytes)
            {
                Check(calteto_update_form_control(handle.Value, sheet, index, pJson, Utf8Len(jsonBytes), &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// The name crosses as UTF-8 and styleId goes through unchanged; the result is the engine's
    /// byte flag.
    /// </summary>
    internal static unsafe bool UpdateNamedStyle(NativeHandle handle, string name, int styleId)
    {
        byte[] nameBytes = Utf8Z(name);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pName = nameBytes)
            {
                Check(calteto_update_named_style(handle.Value, pName, Utf8Len(nameBytes), styleId, &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Returns the sheet's used range as ints from TakeInts.
    /// </summary>
    internal static unsafe int[] UsedRange(NativeHandle handle, int sheet)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_used_range(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(raw);
    }

    /// <summary>
    /// Returns the validation at index as a string; ValidationCount gives the count.
    /// </summary>
    internal static unsafe string ValidationAt(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_validation_at(handle.Value, sheet, index, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Per-sheet validation count.
    /// </summary>
    internal static unsafe int ValidationCount(NativeHandle handle, int sheet)
    {
        int raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_validation_count(handle.Value, sheet, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw;
    }

    /// <summary>
    /// Returns the engine's JSON text without parsing it.
    /// </summary>
    internal static unsafe string VbaModulesJson(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_vba_modules_json(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Both strings are encoded before AddRef, so neither encoding runs while a reference is held.
    /// </summary>
    internal static unsafe bool VerifyProtectedRangePassword(NativeHandle handle, int sheet, string name, string password)
    {
        byte[] nameBytes = Utf8Z(name);
        byte[] passwordBytes = Utf8Z(password);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            // The nested fixed blocks keep both buffers pinned until the native call returns.
            fixed (byte* pName = nameBytes)
            {
                fixed (byte* pPassword = passwordBytes)
                {
                    Check(calteto_verify_protected_range_password(handle.Value, sheet, pName, Utf8Len(nameBytes), pPassword, Utf8Len(passwordBytes), &raw));
                }
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Sends one password with its UTF-8 byte count and returns the engine's byte flag as a bool.
    /// </summary>
    internal static unsafe bool VerifySheetProtectionPassword(NativeHandle handle, int sheet, string password)
    {
        byte[] passwordBytes = Utf8Z(password);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pPassword = passwordBytes)
            {
                Check(calteto_verify_sheet_protection_password(handle.Value, sheet, pPassword, Utf8Len(passwordBytes), &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Takes no sheet index; otherwise it follows VerifySheetProtectionPassword.
    /// </summary>
    internal static unsafe bool VerifyWritePassword(NativeHandle handle, string password)
    {
        byte[] passwordBytes = Utf8Z(password);
        byte raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pPassword = passwordBytes)
            {
                Check(calteto_verify_write_password(handle.Value, pPassword, Utf8Len(passwordBytes), &raw));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return raw != 0;
    }

    /// <summary>
    /// Needs no handle, so there is no reference counting; the version text is decoded from the
    /// buffer.
    /// </summary>
    internal static unsafe string Version()
    {
        CaltetoBuf raw;
        Check(calteto_version(&raw));
        return TakeString(raw);
    }

    /// <summary>
    /// Returns the write-protection text decoded from the returned buffer.
    /// </summary>
    internal static unsafe string WriteProtection(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_write_protection(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// Returns the XML maps JSON text; the buffer is converted after release, as in the other
    /// getters.
    /// </summary>
    internal static unsafe string XmlMapsJson(NativeHandle handle)
    {
        CaltetoBuf raw;
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_xml_maps_json(handle.Value, &raw));
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(raw);
    }

    /// <summary>
    /// kind is passed through unchanged. When the engine calls back, kind equal to
    /// UdfKindTyped routes to CallTyped, and every other value routes to
    /// CallNumeric.
    /// </summary>
    internal static unsafe void RegisterUdfName(NativeHandle handle, string name, int kind)
    {
        // Encoded before the reference is taken, as in the other wrappers that send a name.
        byte[] nameBytes = Utf8Z(name);
        bool lockTaken = false;
        try
        {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* pName = nameBytes)
            {
                // The name crosses with its byte count, and kind is sent as the plain int.
                Check(calteto_udf_register_name(handle.Value, pName, Utf8Len(nameBytes), kind));
            }
        }
        finally
        {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Takes a raw long. UdfTable.Release calls this and ignores a CaltetoException that comes out
    /// of it.
    /// </summary>
    internal static void UnregisterUdfNames(long handle) => Check(calteto_udf_unregister_names(handle));

    /// <summary>The call arrives from native code, so nothing here may throw across the
    /// boundary – a failure becomes a nonzero status code.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int UdfCallback(nint userData, long handle, int kind, byte* name, nuint nameLen, byte* args, nuint argsLen, nint result)
    {
        // Every path inside the try returns a status code.
        try
        {
            // A zero cookie, or a handle whose target is not a UdfFunctions, is reported as
            // UdfNotFound. No function table is available to call.
            if (userData == IntPtr.Zero || GCHandle.FromIntPtr(userData).Target is not UdfFunctions functions)
            {
                return UdfNotFound;
            }
            // The casts are checked. A length above int.MaxValue throws OverflowException, which
            // the catch below turns into UdfFailed.
            string functionName = Encoding.UTF8.GetString(name, checked((int)nameLen));
            // Wraps the native argument bytes in place instead of copying them into a managed
            // array.
            ReadOnlySpan<byte> arguments = new(args, checked((int)argsLen));
            // Any kind other than UdfKindTyped takes the numeric path.
            byte[]? encoded = kind == UdfKindTyped
                ? functions.CallTyped(functionName, arguments)
                : functions.CallNumeric(functionName, arguments);
            // A null result from the function table becomes UdfNotFound, not UdfFailed.
            if (encoded is null)
            {
                return UdfNotFound;
            }
            // An empty encoded array pins to a null pointer and is sent with length 0.
            fixed (byte* pEncoded = encoded)
            {
                // Any nonzero status from set_result becomes UdfFailed.
                return calteto_udf_set_result(result, pEncoded, (nuint)encoded.Length) == StatusOk
                    ? UdfOk
                    : UdfFailed;
            }
        }
        // Nothing thrown may unwind into native code.
#pragma warning disable CA1031
        catch
        {
            // This covers exceptions from the checked casts and from CallTyped or CallNumeric
            // alike.
            return UdfFailed;
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Native code fills this record through a pointer, so its fields keep their declared
    /// sequential order. The two sizes are nuint, matching a native size type.
    /// </summary>
    internal struct CaltetoBuf
    {
        public unsafe byte* Ptr;
        public nuint Len;
        public nuint Cap;
    }
}
