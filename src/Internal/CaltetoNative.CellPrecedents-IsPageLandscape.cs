/*
 * Wraps the native workbook library's entry points as static methods that turn managed arguments
 * into native ones and native results back into managed values. Calls bound to a workbook hold a
 * reference on the NativeHandle with DangerousAddRef for just the native call and drop it in a
 * finally block. Strings go in as UTF-8 byte arrays from Utf8Z, with lengths from Utf8Len, pinned
 * by fixed. Booleans go in as bytes 1 or 0 and come back as a byte compared with zero. Every
 * native status passes through Check, and results come back either through pointers to locals or
 * in a CaltetoBuf that a Take helper converts once the reference is released.
 */
namespace Calteto.Sheets.Internal;

internal static partial class CaltetoNative
{
    /// <summary>A cell's precedent cells.</summary>
    internal static unsafe int[] CellPrecedents(NativeHandle handle, int sheet, int row, int col)
    {
        // Declared outside the try so it is still in scope after the finally. It is read only when
        // Check returned normally, because an exception skips the return statement.
        CaltetoBuf buf;
        // Starts false, and DangerousAddRef sets it only once the reference is actually taken, so
        // the finally never releases a reference this call did not add.
        bool addedRef = false;
        try
        {
            // Taking the reference inside the try means any failure after the count is raised
            // still reaches the release. While the reference is held, the handle is kept from
            // being released while its Value is in use by the native call.
            handle.DangerousAddRef(ref addedRef);
            // If Check throws, the finally still drops the reference and the exception propagates
            // before TakeInts runs, so a failed call never converts an unfilled buffer.
            Check(calteto_cell_precedents(handle.Value, sheet, row, col, &buf));
        }
        finally
        {
            // Balances the AddRef above. The flag keeps a failed AddRef from turning into a
            // release of a reference this call never took.
            if (addedRef) handle.DangerousRelease();
        }
        // The buffer is converted only after the reference is dropped, and only on the path where
        // Check returned normally.
        return TakeInts(buf);
    }

    /// <summary>Number of rich text runs a cell holds.</summary>
    internal static unsafe int CellRichRunCount(NativeHandle handle, int sheet, int row, int col)
    {
        // The native call fills this through &count. C# treats a local as definitely assigned once
        // its address is taken, so no initializer is needed, and the return reads whatever the
        // native side wrote.
        int count;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            Check(calteto_cell_rich_run_count(handle.Value, sheet, row, col, &count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>A cell's rich text.</summary>
    internal static unsafe string CellRichText(NativeHandle handle, int sheet, int row, int col)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The text comes back as a buffer and becomes one string through TakeString.
            // CellRichRunCount above goes through an int pointer and yields only the number of
            // runs.
            Check(calteto_cell_rich_text(handle.Value, sheet, row, col, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>A conditional-format block for index.</summary>
    internal static unsafe string CfAt(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The index is passed through unchanged, with no range check here. Whether it is in
            // range against CfCount is decided on the native side, and the resulting status goes
            // to Check.
            Check(calteto_cf_at(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Number of conditional-format blocks.</summary>
    internal static unsafe int CfCount(NativeHandle handle, int sheet)
    {
        int count;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Together with CfAt, lets a caller walk a sheet's conditional-format blocks, with
            // this count bounding the indices handed to CfAt.
            Check(calteto_cf_count(handle.Value, sheet, &count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>A chart for index.</summary>
    internal static unsafe string ChartAt(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Same shape as CfAt. The sheet and index go through as given, and the chart
            // description comes back as one string built by TakeString.
            Check(calteto_chart_at(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Number of charts.</summary>
    internal static unsafe int ChartCount(NativeHandle handle, int sheet)
    {
        int count;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            Check(calteto_chart_count(handle.Value, sheet, &count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>A standalone chart-sheet chart.</summary>
    internal static unsafe string ChartSheetChartAt(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Takes no worksheet argument. The index goes straight through and is not combined
            // with the sheet numbers the other methods pass.
            Check(calteto_chart_sheet_chart_at(handle.Value, index, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Number of standalone chart sheets.</summary>
    internal static unsafe int ChartSheetCount(NativeHandle handle)
    {
        int count;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Needs only the workbook handle, because the count covers the whole workbook rather
            // than one sheet.
            Check(calteto_chart_sheet_count(handle.Value, &count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>A standalone chart sheet's name.</summary>
    internal static unsafe string ChartSheetName(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Shares its index parameter with ChartSheetChartAt, so one index value reads both a
            // chart sheet's name and its chart.
            Check(calteto_chart_sheet_name(handle.Value, index, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Remove a sheet's auto-filter.</summary>
    internal static void ClearAutoFilter(NativeHandle handle, int sheet)
    {
        // A void wrapper has no output local or buffer. Its only effects are the native change and
        // any exception Check raises.
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            Check(calteto_clear_auto_filter(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove a sheet's charts.</summary>
    internal static void ClearCharts(NativeHandle handle, int sheet)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Removes all charts of the sheet in a single native call. After it succeeds,
            // ChartCount for the same sheet reflects the native side's new state.
            Check(calteto_clear_charts(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove a column's filter.</summary>
    internal static void ClearColumnFilter(NativeHandle handle, int sheet, int colIndex)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // colIndex goes through as given, and nothing here maps or validates it against the
            // filter's range.
            Check(calteto_clear_column_filter(handle.Value, sheet, colIndex));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove a sheet's conditional-format blocks.</summary>
    internal static void ClearConditionalFormats(NativeHandle handle, int sheet)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The sheet number is the only argument, so the call affects every conditional-format
            // block on that sheet rather than a chosen one.
            Check(calteto_clear_conditional_formats(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove hyperlinks in range.</summary>
    internal static unsafe int ClearHyperlinks(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2)
    {
        // Receives how many hyperlinks the native side reports as removed, which lets callers tell
        // an empty range from a successful clear.
        int removed;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The corners go through in the order r1, c1, r2, c2 with no normalization. If r1 is
            // greater than r2, the values are still sent as given and nothing is swapped here.
            Check(calteto_clear_hyperlinks(handle.Value, sheet, r1, c1, r2, c2, &removed));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return removed;
    }

    /// <summary>Remove a sheet's page-break overrides.</summary>
    internal static void ClearPageBreaks(NativeHandle handle, int sheet)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Takes only the sheet number, so the native side decides which break overrides count
            // as cleared. ColPageBreaks afterwards reads the state it leaves behind.
            Check(calteto_clear_page_breaks(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove a sheet's custom paper size.</summary>
    internal static void ClearPaperSize(NativeHandle handle, int sheet)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Affects only the sheet named by its index. HasPageSetup is a separate call that
            // reads its own flag and is not changed by this wrapper.
            Check(calteto_clear_paper_size(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove a sheet's pictures.</summary>
    internal static void ClearPictures(NativeHandle handle, int sheet)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            Check(calteto_clear_pictures(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove a sheet's background picture.</summary>
    internal static unsafe bool ClearSheetBackground(NativeHandle handle, int sheet)
    {
        // The native call writes a yes/no byte here instead of the method returning nothing, as
        // the other Clear wrappers do.
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            Check(calteto_clear_sheet_background(handle.Value, sheet, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        // Any non-zero byte maps to true, not just 1. For example, a written value of 2 would
        // still return true.
        return flag != 0;
    }

    /// <summary>Remove a sheet's data validations.</summary>
    internal static void ClearValidations(NativeHandle handle, int sheet)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Same pattern as the other void Clear wrappers. Nothing is returned, and a failed
            // status comes through Check as an exception.
            Check(calteto_clear_validations(handle.Value, sheet));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Column page-break positions.</summary>
    internal static unsafe int[] ColPageBreaks(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Returns an int array built by TakeInts. This wrapper does not sort, filter or
            // otherwise reshape the positions.
            Check(calteto_col_page_breaks(handle.Value, sheet, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>A column's style id.</summary>
    internal static unsafe int ColStyleId(NativeHandle handle, int sheet, int col)
    {
        int styleId;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Reads a style id through an int pointer. The number is whatever the native side
            // stores for the column, with no lookup here.
            Check(calteto_col_style_id(handle.Value, sheet, col, &styleId));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return styleId;
    }

    /// <summary>A column's width.</summary>
    internal static unsafe double ColWidth(NativeHandle handle, int sheet, int col)
    {
        double width;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Width is a double written through a pointer, so fractional widths reach the caller
            // unchanged.
            Check(calteto_col_width(handle.Value, sheet, col, &width));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return width;
    }

    /// <summary>Merge sheets from src into dest.</summary>
    internal static unsafe int CombineFrom(NativeHandle destHandle, NativeHandle srcHandle)
    {
        // Receives the integer result the native side reports for the merge. The wrapper passes it
        // back without interpreting it.
        int result;
        // Each handle has its own flag, so if taking the source reference throws, the finally
        // still releases the destination reference that was already taken.
        bool destAdded = false;
        bool srcAdded = false;
        try
        {
            // The destination reference is taken first and the source second. The finally releases
            // them in reverse order.
            destHandle.DangerousAddRef(ref destAdded);
            srcHandle.DangerousAddRef(ref srcAdded);
            // Both Values are read while both references are held, so neither workbook can be
            // released under the native call.
            Check(calteto_combine_from(destHandle.Value, srcHandle.Value, &result));
        }
        finally
        {
            // Only references that were actually added are released. Source and destination are
            // handled independently.
            if (srcAdded) srcHandle.DangerousRelease();
            if (destAdded) destHandle.DangerousRelease();
        }
        return result;
    }

    /// <summary>A comment's rich-text runs.</summary>
    internal static unsafe string CommentRuns(NativeHandle handle, int sheet, int row, int col)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Returns the runs as a single string from TakeString. GetComment, by contrast,
            // returns a string array through TakeStrings.
            Check(calteto_comment_runs(handle.Value, sheet, row, col, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>The workbook's connections as JSON.</summary>
    internal static unsafe string ConnectionsJson(NativeHandle handle)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Returns the JSON text as it is, and nothing here parses or validates it.
            Check(calteto_connections_json(handle.Value, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Consolidate a source list into a destination range.</summary>
    internal static unsafe int[] ConsolidateRanges(NativeHandle handle, int destSheet, int destRow, int destCol, int[] sources, int funcCode)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // fixed pins sources so the garbage collector cannot move the array during the native
            // call. For a null or empty array, fixed yields a null pointer.
            fixed (int* sourcesPtr = sources)
            {
                // The length is an element count, not bytes, so a 12-int sources array passes 12.
                // A null array passes 0 through the ?. and ?? chain, which matches the null
                // pointer from fixed. funcCode goes through unchanged.
                Check(calteto_consolidate_ranges(handle.Value, destSheet, destRow, destCol, sourcesPtr, (nuint)(sources?.Length ?? 0), funcCode, &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>Consolidate by labels into a destination range.</summary>
    internal static unsafe int[] ConsolidateRangesByLabels(NativeHandle handle, int destSheet, int destRow, int destCol, int[] sources, int funcCode, bool topRow, bool leftColumn)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (int* sourcesPtr = sources)
            {
                // topRow and leftColumn become bytes. topRow true with leftColumn false sends 1
                // and 0, in that order, after funcCode.
                Check(calteto_consolidate_ranges_by_labels(handle.Value, destSheet, destRow, destCol, sourcesPtr, (nuint)(sources?.Length ?? 0), funcCode,
                    topRow ? (byte)1 : (byte)0, leftColumn ? (byte)1 : (byte)0, &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>Convert a formula's reference style.</summary>
    internal static unsafe string ConvertFormula(string formula, int anchorRow, int anchorCol, bool toR1c1)
    {
        // No workbook is involved, so there is no handle reference to manage. Encoding happens
        // before pinning, and the array stays pinned only inside the fixed block.
        byte[] formulaBytes = Utf8Z(formula);
        CaltetoBuf buf;
        fixed (byte* formulaPtr = formulaBytes)
        {
            // The anchor row and column go through unchanged. toR1c1 true sends 1 and false sends
            // 0, and that byte selects the direction of conversion.
            Check(calteto_convert_formula(formulaPtr, Utf8Len(formulaBytes), anchorRow, anchorCol, toR1c1 ? (byte)1 : (byte)0, &buf));
        }
        return TakeString(buf);
    }

    /// <summary>Copy a range to another place with a paste type.</summary>
    internal static unsafe void CopyRangeTo(NativeHandle handle, int srcSheet, int r1, int c1, int r2, int c2, int dstSheet, int dstRow, int dstCol, string pasteType)
    {
        // Encoded before the reference is taken, so a failure during encoding never reaches code
        // that would need a release.
        byte[] pasteTypeBytes = Utf8Z(pasteType);
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* pasteTypePtr = pasteTypeBytes)
            {
                // Positional order matters: source sheet and corners come first, then the
                // destination sheet and top-left cell, then the paste-type bytes. Swapping two of
                // the ints still compiles but addresses a different range.
                Check(calteto_copy_range_to(handle.Value, srcSheet, r1, c1, r2, c2, dstSheet, dstRow, dstCol, pasteTypePtr, Utf8Len(pasteTypeBytes)));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Copy a sheet within one workbook; returns the new index.</summary>
    internal static unsafe int CopySheet(NativeHandle handle, int src, string name)
    {
        // The name is encoded outside the try, so an encoding failure leaves the handle untouched.
        byte[] nameBytes = Utf8Z(name);
        int newIndex;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* namePtr = nameBytes)
            {
                // The new index comes back through a pointer rather than being computed here from
                // src or from a sheet count.
                Check(calteto_copy_sheet(handle.Value, src, namePtr, Utf8Len(nameBytes), &newIndex));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return newIndex;
    }

    /// <summary>Copy a sheet across workbooks into dest, return new index.</summary>
    internal static unsafe int CopySheetFrom(NativeHandle destHandle, NativeHandle srcHandle, int srcSheet, string newName)
    {
        // The name is encoded before either reference is taken, so an encoding failure needs no
        // release of either handle.
        byte[] nameBytes = Utf8Z(newName);
        int newIndex;
        bool destAdded = false;
        bool srcAdded = false;
        try
        {
            destHandle.DangerousAddRef(ref destAdded);
            srcHandle.DangerousAddRef(ref srcAdded);
            fixed (byte* namePtr = nameBytes)
            {
                // Both handle Values and the pinned name are in use at once. All three stay valid,
                // by reference or by pinning, for the whole call.
                Check(calteto_copy_sheet_from(destHandle.Value, srcHandle.Value, srcSheet, namePtr, Utf8Len(nameBytes), &newIndex));
            }
        }
        finally
        {
            // Releases in the reverse of the order the references were taken, each guarded by its
            // own flag.
            if (srcAdded) srcHandle.DangerousRelease();
            if (destAdded) destHandle.DangerousRelease();
        }
        return newIndex;
    }

    /// <summary>Create a workbook; returns its handle.</summary>
    internal static unsafe long Create()
    {
        // No NativeHandle exists yet, so the raw long the native side writes is returned directly.
        // Free takes that same long back.
        long handle;
        Check(calteto_create(&handle));
        return handle;
    }

    /// <summary>Create a columnar-mode workbook; returns its handle.</summary>
    internal static unsafe long CreateColumnar()
    {
        long handle;
        // Same shape as Create, differing only in the native entry point. Its result likewise goes
        // to Free when it is released.
        Check(calteto_create_columnar(&handle));
        return handle;
    }

    /// <summary>Add a sheet by name, return its index.</summary>
    internal static unsafe int CreateSheet(NativeHandle handle, string name)
    {
        // The sheet name is converted once, and its byte array is pinned only during the native
        // call.
        byte[] nameBytes = Utf8Z(name);
        int index;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* namePtr = nameBytes)
            {
                // Returns the index the native side assigns. Nothing here derives that index from
                // how many sheets already exist.
                Check(calteto_create_sheet(handle.Value, namePtr, Utf8Len(nameBytes), &index));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return index;
    }

    /// <summary>The workbook's custom properties as JSON.</summary>
    internal static unsafe string CustomPropertiesJson(NativeHandle handle)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Workbook-level query with no sheet argument. The JSON string goes to the caller
            // unparsed.
            Check(calteto_custom_properties_json(handle.Value, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>The workbook's custom table styles as JSON.</summary>
    internal static unsafe string CustomTableStylesJson(NativeHandle handle)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Same pattern as CustomPropertiesJson, reading a different workbook-level collection
            // as JSON text.
            Check(calteto_custom_table_styles_json(handle.Value, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Read the 1904-system date flag.</summary>
    internal static unsafe bool Date1904(NativeHandle handle)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The flag byte maps to bool by comparison with zero, so any non-zero value reports
            // the 1904 date system.
            Check(calteto_date1904(handle.Value, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>Delete cells left in the given column slots.</summary>
    internal static void DeleteCellsLeft(NativeHandle handle, int sheet, int col, int lastCol, int rowStart, int rowEnd)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Arguments go in as sheet, col, lastCol, rowStart, rowEnd. That differs from
            // InsertCellsRight, which takes col, rowStart, rowEnd, count, so mixing the two orders
            // shifts a different band.
            Check(calteto_delete_cells_left(handle.Value, sheet, col, lastCol, rowStart, rowEnd));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Delete cells up in the given row slots.</summary>
    internal static void DeleteCellsUp(NativeHandle handle, int sheet, int row, int lastRow, int colStart, int colEnd)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Mirrors DeleteCellsLeft with rows and columns swapped: row and lastRow bound the
            // slots, and colStart and colEnd bound the band.
            Check(calteto_delete_cells_up(handle.Value, sheet, row, lastRow, colStart, colEnd));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove count columns starting at startCol.</summary>
    internal static void DeleteCols(NativeHandle handle, int sheet, int startCol, int count)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // count goes through unchecked. Zero or negative values reach the native side, and it
            // decides what they mean.
            Check(calteto_delete_cols(handle.Value, sheet, startCol, count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove count rows starting at startRow.</summary>
    internal static void DeleteRows(NativeHandle handle, int sheet, int startRow, int count)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Same contract as DeleteCols, applied to rows starting at startRow.
            Check(calteto_delete_rows(handle.Value, sheet, startRow, count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Remove the sheet at index.</summary>
    internal static void DeleteSheet(NativeHandle handle, int index)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Deletion can change the index meaning of later sheets on the native side. Callers
            // that cache sheet numbers should re-read them after this returns.
            Check(calteto_delete_sheet(handle.Value, index));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Evaluate a formula against a workbook.</summary>
    internal static unsafe ValueBlock Evaluate(NativeHandle handle, string formula, int sheet)
    {
        // The formula is encoded before the reference is taken. The sheet follows the formula
        // bytes in the native argument list.
        byte[] formulaBytes = Utf8Z(formula);
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* formulaPtr = formulaBytes)
            {
                Check(calteto_evaluate(handle.Value, formulaPtr, Utf8Len(formulaBytes), sheet, &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        // TakeValues turns the buffer into a ValueBlock rather than a string, so the result keeps
        // whatever structure that helper reads from the buffer.
        return TakeValues(buf);
    }

    /// <summary>Count of external workbook links.</summary>
    internal static unsafe int ExternalLinkCount(NativeHandle handle)
    {
        int count;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Pairs with ExternalLinkSource, which takes an index to read one link's source.
            Check(calteto_external_link_count(handle.Value, &count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>Source of the external link at index.</summary>
    internal static unsafe string ExternalLinkSource(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The index goes through without a range check against ExternalLinkCount.
            Check(calteto_external_link_source(handle.Value, index, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>External links as JSON.</summary>
    internal static unsafe string ExternalLinksJson(NativeHandle handle)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Returns all external links in one JSON string, as an alternative to calling
            // ExternalLinkSource once per index.
            Check(calteto_external_links_json(handle.Value, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Is a feature available in this edition.</summary>
    internal static unsafe bool FeatureAllowed(string feature)
    {
        // No workbook handle is involved, so the answer does not depend on any open workbook.
        byte[] featureBytes = Utf8Z(feature);
        byte flag;
        fixed (byte* featurePtr = featureBytes)
        {
            Check(calteto_feature_allowed(featurePtr, Utf8Len(featureBytes), &flag));
        }
        return flag != 0;
    }

    /// <summary>Fill a range with a single formula written at each cell.</summary>
    internal static unsafe void FillFormula(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string formula)
    {
        byte[] formulaBytes = Utf8Z(formula);
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* formulaPtr = formulaBytes)
            {
                // Sends one formula text for the whole rectangle r1, c1 to r2, c2, so a single
                // native call covers the entire range.
                Check(calteto_fill_formula(handle.Value, sheet, r1, c1, r2, c2, formulaPtr, Utf8Len(formulaBytes)));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Search sheet text.</summary>
    internal static unsafe int[] Find(NativeHandle handle, int sheet, string text, bool caseSensitive, bool matchEntire, bool wildcard, bool regex)
    {
        byte[] textBytes = Utf8Z(text);
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* textPtr = textBytes)
            {
                // The four flags go in the order caseSensitive, matchEntire, wildcard, regex. For
                // example, true, false, true, false sends 1, 0, 1, 0.
                Check(calteto_find(handle.Value, sheet, textPtr, Utf8Len(textBytes),
                    caseSensitive ? (byte)1 : (byte)0, matchEntire ? (byte)1 : (byte)0,
                    wildcard ? (byte)1 : (byte)0, regex ? (byte)1 : (byte)0, &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>Search cells matching text and a cell format.</summary>
    internal static unsafe int[] FindFormatted(NativeHandle handle, int sheet, string text, bool caseSensitive, bool matchEntire, bool wildcard, string formatJson)
    {
        byte[] textBytes = Utf8Z(text);
        byte[] formatBytes = Utf8Z(formatJson);
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Two stacked fixed statements pin the text and format arrays together, so both
            // pointers stay valid for the same native call.
            fixed (byte* textPtr = textBytes)
            fixed (byte* formatPtr = formatBytes)
            {
                // Takes no regex flag, unlike Find. The format filter arrives as JSON bytes with
                // their own length.
                Check(calteto_find_formatted(handle.Value, sheet, textPtr, Utf8Len(textBytes),
                    caseSensitive ? (byte)1 : (byte)0, matchEntire ? (byte)1 : (byte)0,
                    wildcard ? (byte)1 : (byte)0, formatPtr, Utf8Len(formatBytes), &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>First page number for printing.</summary>
    internal static unsafe int FirstPageNumber(NativeHandle handle, int sheet)
    {
        int pageNumber;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Reads a page number through an int pointer. The value is returned as written, with
            // no adjustment here.
            Check(calteto_first_page_number(handle.Value, sheet, &pageNumber));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return pageNumber;
    }

    /// <summary>Print fit-to-height pages.</summary>
    internal static unsafe int FitToHeight(NativeHandle handle, int sheet)
    {
        int pages;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Page count for fitting to height. IsFitToPage reads separately whether fit-to-page
            // printing is on.
            Check(calteto_fit_to_height(handle.Value, sheet, &pages));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return pages;
    }

    /// <summary>Print fit-to-width pages.</summary>
    internal static unsafe int FitToWidth(NativeHandle handle, int sheet)
    {
        int pages;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Same as FitToHeight, reading the width page count.
            Check(calteto_fit_to_width(handle.Value, sheet, &pages));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return pages;
    }

    /// <summary>A form control at index.</summary>
    internal static unsafe string FormControlAt(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The index goes through unchecked, and the control description returns as one string.
            Check(calteto_form_control_at(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>Number of form controls.</summary>
    internal static unsafe int FormControlCount(NativeHandle handle, int sheet)
    {
        int count;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Bounds the indices a caller would pass to FormControlAt for the same sheet.
            Check(calteto_form_control_count(handle.Value, sheet, &count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>Format a number per a custom code.</summary>
    internal static unsafe string FormatNumber(double value, string code)
    {
        byte[] codeBytes = Utf8Z(code);
        CaltetoBuf buf;
        fixed (byte* codePtr = codeBytes)
        {
            // A pure formatting call with no workbook, so the result depends only on value and
            // code.
            Check(calteto_format_number(value, codePtr, Utf8Len(codeBytes), &buf));
        }
        return TakeString(buf);
    }

    /// <summary>Format a number per code under a locale tag.</summary>
    internal static unsafe string FormatNumberLocalized(double value, string code, string localeTag)
    {
        byte[] codeBytes = Utf8Z(code);
        byte[] localeBytes = Utf8Z(localeTag);
        CaltetoBuf buf;
        // Both the code and the locale arrays are pinned for the single native call, each sent
        // with its own length.
        fixed (byte* codePtr = codeBytes)
        fixed (byte* localePtr = localeBytes)
        {
            Check(calteto_format_number_localized(value, codePtr, Utf8Len(codeBytes), localePtr, Utf8Len(localeBytes), &buf));
        }
        return TakeString(buf);
    }

    /// <summary>Columns with non-default width or formatting.</summary>
    internal static unsafe int[] FormattedCols(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Returns column numbers as an int array from TakeInts, in the order the native side
            // supplies them.
            Check(calteto_formatted_cols(handle.Value, sheet, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>Rows with non-default height or formatting.</summary>
    internal static unsafe int[] FormattedRows(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Row counterpart of FormattedCols, with the same buffer handling.
            Check(calteto_formatted_rows(handle.Value, sheet, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>Release a workbook handle.</summary>
    internal static void Free(long handle)
    {
        // Takes the raw long that Create or CreateColumnar returned. No reference counting
        // surrounds the call, because no NativeHandle is involved.
        Check(calteto_free(handle));
    }

    /// <summary>Freeze-pane split.</summary>
    internal static unsafe int[] FreezePanesGet(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The split comes back as an int array. The wrapper does not name or reorder its
            // entries.
            Check(calteto_freeze_panes_get(handle.Value, sheet, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>Count of registered functions.</summary>
    internal static unsafe int FunctionCount()
    {
        int count;
        // Process-wide query with no workbook, so the result is the same for every open workbook.
        Check(calteto_function_count(&count));
        return count;
    }

    /// <summary>Whether a function name is registered.</summary>
    internal static unsafe bool FunctionExists(string name)
    {
        byte[] nameBytes = Utf8Z(name);
        byte flag;
        fixed (byte* namePtr = nameBytes)
        {
            // The name goes in as UTF-8, and the byte result maps to bool by comparison with zero.
            Check(calteto_function_exists(namePtr, Utf8Len(nameBytes), &flag));
        }
        return flag != 0;
    }

    /// <summary>Every registered function's name.</summary>
    internal static unsafe string[] FunctionNames()
    {
        CaltetoBuf buf;
        // TakeStrings splits the buffer into a string array. FunctionCount reports a count through
        // a separate native call.
        Check(calteto_function_names(&buf));
        return TakeStrings(buf);
    }

    /// <summary>A cell's comment.</summary>
    internal static unsafe string[] GetComment(NativeHandle handle, int sheet, int row, int col)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Returns a string array from TakeStrings rather than one string. The entries are
            // whatever the native side packs for the comment.
            Check(calteto_get_comment(handle.Value, sheet, row, col, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeStrings(buf);
    }

    /// <summary>Get a custom document property.</summary>
    internal static unsafe string GetDocProperty(NativeHandle handle, string key)
    {
        byte[] keyBytes = Utf8Z(key);
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The key array is pinned only for the call, and the property value comes back as a
            // string.
            fixed (byte* keyPtr = keyBytes)
            {
                Check(calteto_get_doc_property(handle.Value, keyPtr, Utf8Len(keyBytes), &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>A cell's hyperlink.</summary>
    internal static unsafe string[] GetHyperlink(NativeHandle handle, int sheet, int row, int col)
    {
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Like GetComment, this returns a string array from TakeStrings.
            Check(calteto_get_hyperlink(handle.Value, sheet, row, col, &buf));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return TakeStrings(buf);
    }

    /// <summary>Solve a one-variable Goal Seek.</summary>
    internal static unsafe double GoalSeek(NativeHandle handle, int tSheet, int tRow, int tCol, double targetValue, int cSheet, int cRow, int cCol)
    {
        double result;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Arguments are the target cell (tSheet, tRow, tCol), the value to reach, then the
            // changing cell (cSheet, cRow, cCol). The solved value comes back through &result as a
            // double.
            Check(calteto_goal_seek(handle.Value, tSheet, tRow, tCol, targetValue, cSheet, cRow, cCol, &result));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return result;
    }

    /// <summary>Group shapes on a sheet into one object (name + member indices).</summary>
    internal static unsafe int GroupShapes(NativeHandle handle, int sheet, string name, int[] members)
    {
        byte[] nameBytes = Utf8Z(name);
        int groupIndex;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Pins the name bytes and the members array together. A null members array gives a
            // null pointer and a count of 0.
            fixed (byte* namePtr = nameBytes)
            fixed (int* membersPtr = members)
            {
                // The member count is an element count, so three indices pass 3. The new group's
                // index comes back through &groupIndex.
                Check(calteto_group_shapes(handle.Value, sheet, namePtr, Utf8Len(nameBytes), membersPtr, (nuint)(members?.Length ?? 0), &groupIndex));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return groupIndex;
    }

    /// <summary>Whether a sheet has an auto-filter.</summary>
    internal static unsafe bool HasAutoFilter(NativeHandle handle, int sheet)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // The yes/no byte converts to bool by comparison with zero.
            Check(calteto_has_auto_filter(handle.Value, sheet, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>Whether a sheet has custom page setup.</summary>
    internal static unsafe bool HasPageSetup(NativeHandle handle, int sheet)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Same flag handling as HasAutoFilter, applied to page setup.
            Check(calteto_has_page_setup(handle.Value, sheet, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>Header or footer picture's raw bytes.</summary>
    internal static unsafe byte[] HeaderFooterPictureData(NativeHandle handle, int sheet, string section)
    {
        byte[] sectionBytes = Utf8Z(section);
        CaltetoBuf buf;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* sectionPtr = sectionBytes)
            {
                // The section name goes in as UTF-8 text and is not checked here.
                Check(calteto_header_footer_picture_data(handle.Value, sheet, sectionPtr, Utf8Len(sectionBytes), &buf));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        // TakeBytes returns the picture's raw bytes without decoding them.
        return TakeBytes(buf);
    }

    /// <summary>Insert cells down within a column band.</summary>
    internal static void InsertCellsDown(NativeHandle handle, int sheet, int row, int colStart, int colEnd, int count)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Arguments go in as row, colStart, colEnd, count. The band is bounded by columns, and
            // count gives how far cells shift down.
            Check(calteto_insert_cells_down(handle.Value, sheet, row, colStart, colEnd, count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Insert cells right within a row band.</summary>
    internal static void InsertCellsRight(NativeHandle handle, int sheet, int col, int rowStart, int rowEnd, int count)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Column-wise mirror of InsertCellsDown: col, rowStart, rowEnd, count.
            Check(calteto_insert_cells_right(handle.Value, sheet, col, rowStart, rowEnd, count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Insert count empty columns at startCol.</summary>
    internal static void InsertCols(NativeHandle handle, int sheet, int startCol, int count)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // count goes through unchecked. Zero or negative values are left to the native side.
            Check(calteto_insert_cols(handle.Value, sheet, startCol, count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Insert count empty rows at startRow.</summary>
    internal static void InsertRows(NativeHandle handle, int sheet, int startRow, int count)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Row counterpart of InsertCols, with the same unchecked count.
            Check(calteto_insert_rows(handle.Value, sheet, startRow, count));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Insert an empty sheet at index; return its index.</summary>
    internal static unsafe int InsertSheet(NativeHandle handle, int index, string name)
    {
        // Encoded before the reference is taken, as in CopySheet.
        byte[] nameBytes = Utf8Z(name);
        int newIndex;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* namePtr = nameBytes)
            {
                // Returns the index the native side reports rather than echoing the requested
                // index.
                Check(calteto_insert_sheet(handle.Value, index, namePtr, Utf8Len(nameBytes), &newIndex));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return newIndex;
    }

    /// <summary>
    /// Installs UdfCallback as the workbook's resolver for user functions; the table's cookie
    /// comes back to it as userData on every call.
    /// </summary>
    internal static unsafe void InstallUdfResolver(NativeHandle handle, UdfTable table)
    {
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // &UdfCallback takes the address of a static method as an unmanaged function pointer.
            // The handle reference covers only this install call, not the later calls into the
            // callback.
            Check(calteto_udf_install(handle.Value, &UdfCallback, table.Cookie));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
    }

    /// <summary>Intern a style; returns its style id.</summary>
    internal static unsafe int InternStyle(NativeHandle handle, string json)
    {
        // The style arrives as JSON text, and the returned id is whatever the native side assigns
        // for it.
        byte[] jsonBytes = Utf8Z(json);
        int styleId;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            fixed (byte* jsonPtr = jsonBytes)
            {
                Check(calteto_intern_style(handle.Value, jsonPtr, Utf8Len(jsonBytes), &styleId));
            }
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return styleId;
    }

    /// <summary>Is a column hidden?</summary>
    internal static unsafe bool IsColHidden(NativeHandle handle, int sheet, int col)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Hidden state comes back as a byte, and any non-zero value maps to true.
            Check(calteto_is_col_hidden(handle.Value, sheet, col, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>Does a column width differ from the sheet default?</summary>
    internal static unsafe bool IsColWidthCustom(NativeHandle handle, int sheet, int col)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Reports whether the width is custom, not the width itself. ColWidth reads the value.
            Check(calteto_is_col_width_custom(handle.Value, sheet, col, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>Fit-to-page printing on?</summary>
    internal static unsafe bool IsFitToPage(NativeHandle handle, int sheet)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Reads only the on/off state. FitToWidth and FitToHeight return the page counts.
            Check(calteto_is_fit_to_page(handle.Value, sheet, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>Page orientation landscape?</summary>
    internal static unsafe bool IsPageLandscape(NativeHandle handle, int sheet)
    {
        byte flag;
        bool addedRef = false;
        try
        {
            handle.DangerousAddRef(ref addedRef);
            // Orientation comes back as a byte, so any non-zero value reports landscape.
            Check(calteto_is_page_landscape(handle.Value, sheet, &flag));
        }
        finally
        {
            if (addedRef) handle.DangerousRelease();
        }
        return flag != 0;
    }
}
