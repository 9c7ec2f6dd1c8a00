/*
 * Wrappers around the calteto_ native functions that set and read per-sheet page setup, header and
 * footer text, view flags, tables, slicers, timelines, shapes, theme and protection on a workbook
 * reached through a NativeHandle. Each method has the same shape: managed arguments are first
 * turned into native form (strings via Utf8Z, string arrays via EncodeStrings, bools as 0 or 1
 * bytes), then a reference is taken on the handle inside a try, buffers are pinned with fixed, one
 * native call runs with its status passed to Check, and the finally drops the reference only if it
 * was taken. Results come back through pointers to stack locals and become managed values only
 * after the finally. No managed state is kept between calls; the handle is the only thing they
 * share.
 */
namespace Calteto.Sheets.Internal;

internal static partial class CaltetoNative
{
    /// <summary>
    /// Turns the per-sheet different-first-page flag on or off. This is the simplest form of the
    /// setter pattern that every method here repeats: no buffers to pin, only a flag and the sheet
    /// index.
    /// </summary>
    internal static void SetSheetDifferentFirst(NativeHandle handle, int sheet, bool on)
    {
        // Starts false so that if DangerousAddRef throws before the count is raised, the finally
        // does not release a reference that was never taken.
        bool held = false;
        try
        {
            // As with SafeHandle, the added reference stops the handle from being closed and its
            // native value freed while the call below is using handle.Value.
            handle.DangerousAddRef(ref held);
            // The native side takes flags as single bytes, so true becomes 1 and false becomes 0
            // rather than passing a managed bool.
            Check(calteto_set_sheet_different_first(handle.Value, sheet, on ? (byte)1 : (byte)0));
        }
        finally
        {
            // Releases exactly the one reference added above; skipping this would leave the
            // handle's count raised and its native resource never freed.
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Same pattern as SetSheetDifferentFirst, for the flag that gives odd and even pages separate
    /// headers and footers; SetSheetEvenHeader and SetSheetEvenFooter hold the even-page text.
    /// </summary>
    internal static void SetSheetDifferentOddEven(NativeHandle handle, int sheet, bool on)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_sheet_different_odd_even(handle.Value, sheet, on ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The descent value is passed through as a double with no range check here; any validation is
    /// left to the native call and reported through Check.
    /// </summary>
    internal static void SetSheetDyDescent(NativeHandle handle, int sheet, double dy)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_sheet_dy_descent(handle.Value, sheet, dy));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// First of the string setters. The text is encoded before the try, so a failure while encoding
    /// never reaches the reference handling, and the pinned array stays alive until the native call
    /// returns.
    /// </summary>
    internal static unsafe void SetSheetEvenFooter(NativeHandle handle, int sheet, string text)
    {
        // Utf8Z produces the byte array that is pinned below; its length is not used directly, the
        // length sent is the one Utf8Len reports for it.
        byte[] z = Utf8Z(text);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            // fixed pins the array so the garbage collector cannot move it while the native
            // function holds the raw pointer; the pointer is valid only inside this block.
            fixed (byte* t = z)
            {
                // The native function gets both a pointer and a byte count, so it reads the text
                // by length.
                Check(calteto_set_sheet_even_footer(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Even-page header text; shares the shape of SetSheetEvenFooter and differs only in the native
    /// entry point.
    /// </summary>
    internal static unsafe void SetSheetEvenHeader(NativeHandle handle, int sheet, string text)
    {
        byte[] z = Utf8Z(text);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_even_header(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// First-page footer text, paired with the different-first-page flag set by
    /// SetSheetDifferentFirst.
    /// </summary>
    internal static unsafe void SetSheetFirstFooter(NativeHandle handle, int sheet, string text)
    {
        byte[] z = Utf8Z(text);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_first_footer(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// First-page header text, the counterpart of SetSheetFirstFooter.
    /// </summary>
    internal static unsafe void SetSheetFirstHeader(NativeHandle handle, int sheet, string text)
    {
        byte[] z = Utf8Z(text);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_first_header(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Default footer text for the sheet, alongside the first-page and even-page variants above.
    /// </summary>
    internal static unsafe void SetSheetFooter(NativeHandle handle, int sheet, string text)
    {
        byte[] z = Utf8Z(text);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_footer(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Default header text for the sheet; SheetHeader reads back what this writes.
    /// </summary>
    internal static unsafe void SetSheetHeader(NativeHandle handle, int sheet, string text)
    {
        byte[] z = Utf8Z(text);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_header(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Sets the sheet's right-to-left flag; SheetRightToLeft reads it back as a bool from the same
    /// kind of 0 or 1 byte.
    /// </summary>
    internal static void SetSheetRightToLeft(NativeHandle handle, int sheet, bool rightToLeft)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_sheet_right_to_left(handle.Value, sheet, rightToLeft ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Sends the tab colour as a string with no parsing or validation here; the parameter name
    /// suggests an ARGB hex form, but the native call is what accepts or rejects it.
    /// </summary>
    internal static unsafe void SetSheetTabColor(NativeHandle handle, int sheet, string argbHex)
    {
        byte[] z = Utf8Z(argbHex);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_tab_color(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Tab colour given as a token rather than a hex value; SheetTabColor and SheetTabColorToken
    /// read the two forms back separately.
    /// </summary>
    internal static unsafe void SetSheetTabColorToken(NativeHandle handle, int sheet, string token)
    {
        byte[] z = Utf8Z(token);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_tab_color_token(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The view type crosses as text, not as an enum, so the set of accepted values lives entirely
    /// on the native side.
    /// </summary>
    internal static unsafe void SetSheetViewType(NativeHandle handle, int sheet, string view)
    {
        byte[] z = Utf8Z(view);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* t = z)
            {
                Check(calteto_set_sheet_view_type(handle.Value, sheet, t, Utf8Len(z)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Hidden and very-hidden are sent as two independent flags; this wrapper does not reconcile
    /// them, and SheetVisibility reads the result back as a single int.
    /// </summary>
    internal static void SetSheetVisibility(NativeHandle handle, int sheet, bool hidden, bool veryHidden)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_sheet_visibility(handle.Value, sheet, hidden ? (byte)1 : (byte)0, veryHidden ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The zoom percent is passed unchanged with no clamping here.
    /// </summary>
    internal static void SetSheetZoom(NativeHandle handle, int sheet, int percent)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_sheet_zoom(handle.Value, sheet, percent));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Turns the show-formulas flag on or off for one sheet; the same flag setter pattern as the
    /// other Show methods below.
    /// </summary>
    internal static void SetShowFormulas(NativeHandle handle, int sheet, bool on)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_show_formulas(handle.Value, sheet, on ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Gridline display flag for one sheet.
    /// </summary>
    internal static void SetShowGridlines(NativeHandle handle, int sheet, bool on)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_show_gridlines(handle.Value, sheet, on ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Flag for showing row and column headings on one sheet.
    /// </summary>
    internal static void SetShowRowColHeaders(NativeHandle handle, int sheet, bool on)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_show_row_col_headers(handle.Value, sheet, on ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Flag for showing zero values on one sheet.
    /// </summary>
    internal static void SetShowZeros(NativeHandle handle, int sheet, bool on)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_show_zeros(handle.Value, sheet, on ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Slicers are addressed by name only, with no sheet index. The selected values cross as one
    /// block built by EncodeStrings, and the native call reports through a byte whether the
    /// selection actually changed.
    /// </summary>
    internal static unsafe bool SetSlicerSelection(NativeHandle handle, string name, string[] values)
    {
        byte[] nameBytes = Utf8Z(name);
        // EncodeStrings may yield null, which the length expression below allows for; fixed over a
        // null array gives a null pointer, so a null block crosses as a null pointer with length
        // 0.
        byte[] arrayBytes = EncodeStrings(values);
        // Written by the native function through &changed; it is read only after the finally, once
        // the reference has been released.
        byte changed;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            fixed (byte* a = arrayBytes)
            {
                // The array block is sent with its full array length, while the name uses Utf8Len.
                Check(calteto_set_slicer_selection(handle.Value, n, Utf8Len(nameBytes), a, (nuint)(arrayBytes?.Length ?? 0), &changed));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        // Any nonzero byte counts as a change, so the caller gets true for 1 or any other nonzero
        // value.
        return changed != 0;
    }

    /// <summary>
    /// Same slicer addressing as SetSlicerSelection; returns whether the native side reported a
    /// change of style.
    /// </summary>
    internal static unsafe bool SetSlicerStyle(NativeHandle handle, string name, string style)
    {
        byte[] nameBytes = Utf8Z(name);
        byte[] styleBytes = Utf8Z(style);
        byte changed;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            fixed (byte* s = styleBytes)
            {
                Check(calteto_set_slicer_style(handle.Value, n, Utf8Len(nameBytes), s, Utf8Len(styleBytes), &changed));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return changed != 0;
    }

    /// <summary>
    /// Returns the native updated flag, so a call can complete without error and still return
    /// false.
    /// </summary>
    internal static unsafe bool SetSourceSheetId(NativeHandle handle, int sheet, int id)
    {
        byte updated;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_source_sheet_id(handle.Value, sheet, id, &updated));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return updated != 0;
    }

    /// <summary>
    /// The sparkline group is picked by int index within the sheet, and the style crosses as JSON
    /// text that is not parsed in managed code.
    /// </summary>
    internal static unsafe bool SetSparklineStyle(NativeHandle handle, int sheet, int group, string styleJson)
    {
        byte[] styleBytes = Utf8Z(styleJson);
        byte updated;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* s = styleBytes)
            {
                Check(calteto_set_sparkline_style(handle.Value, sheet, group, s, Utf8Len(styleBytes), &updated));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return updated != 0;
    }

    /// <summary>
    /// Row and column split positions are passed straight through; SetSplitPanes does not check
    /// them against each other or the sheet size.
    /// </summary>
    internal static void SetSplitPanes(NativeHandle handle, int sheet, int splitRow, int splitCol)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_split_panes(handle.Value, sheet, splitRow, splitCol));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Flag for whether outline summary rows sit below their detail rows.
    /// </summary>
    internal static void SetSummaryBelow(NativeHandle handle, int sheet, bool below)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_summary_below(handle.Value, sheet, below ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Flag for whether outline summary columns sit to the right of their detail.
    /// </summary>
    internal static void SetSummaryRight(NativeHandle handle, int sheet, bool right)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_summary_right(handle.Value, sheet, right ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Five strings are encoded and pinned together so all pointers are valid for the single native
    /// call. The result is a found flag rather than an updated flag, so false is the native way of
    /// saying the table or column was not matched.
    /// </summary>
    internal static unsafe bool SetTableColumnTotals(NativeHandle handle, int sheet, string tableName, string columnName, string function, string label, string formula)
    {
        byte[] tableNameBytes = Utf8Z(tableName);
        byte[] columnNameBytes = Utf8Z(columnName);
        byte[] functionBytes = Utf8Z(function);
        byte[] labelBytes = Utf8Z(label);
        byte[] formulaBytes = Utf8Z(formula);
        byte found;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* tableNamePtr = tableNameBytes)
            fixed (byte* columnNamePtr = columnNameBytes)
            fixed (byte* functionPtr = functionBytes)
            fixed (byte* labelPtr = labelBytes)
            fixed (byte* formulaPtr = formulaBytes)
            {
                // Each pointer is followed by its own Utf8Len count, in the same order as the
                // parameters: table, column, function, label, formula.
                Check(calteto_set_table_column_totals(handle.Value, sheet, tableNamePtr, Utf8Len(tableNameBytes), columnNamePtr, Utf8Len(columnNameBytes), functionPtr, Utf8Len(functionBytes), labelPtr, Utf8Len(labelBytes), formulaPtr, Utf8Len(formulaBytes), &found));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return found != 0;
    }

    /// <summary>
    /// Tables are looked up by name within the given sheet; the byte result tells whether one was
    /// updated.
    /// </summary>
    internal static unsafe bool SetTableHeaderRow(NativeHandle handle, int sheet, string name, bool shown)
    {
        byte[] nameBytes = Utf8Z(name);
        byte updated;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            {
                Check(calteto_set_table_header_row(handle.Value, sheet, n, Utf8Len(nameBytes), shown ? (byte)1 : (byte)0, &updated));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return updated != 0;
    }

    /// <summary>
    /// Style travels as JSON text, as with SetSparklineStyle.
    /// </summary>
    internal static unsafe bool SetTableStyle(NativeHandle handle, int sheet, string name, string styleJson)
    {
        byte[] nameBytes = Utf8Z(name);
        byte[] styleBytes = Utf8Z(styleJson);
        byte updated;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            fixed (byte* s = styleBytes)
            {
                Check(calteto_set_table_style(handle.Value, sheet, n, Utf8Len(nameBytes), s, Utf8Len(styleBytes), &updated));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return updated != 0;
    }

    /// <summary>
    /// Counterpart of SetTableHeaderRow for the totals row; SetTableColumnTotals sets what each
    /// column's total shows.
    /// </summary>
    internal static unsafe bool SetTableTotalsRow(NativeHandle handle, int sheet, string name, bool shown)
    {
        byte[] nameBytes = Utf8Z(name);
        byte updated;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            {
                Check(calteto_set_table_totals_row(handle.Value, sheet, n, Utf8Len(nameBytes), shown ? (byte)1 : (byte)0, &updated));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return updated != 0;
    }

    /// <summary>
    /// Theme is workbook-wide, so there is no sheet index. Colours go as one EncodeStrings block,
    /// with the two font names as separate strings.
    /// </summary>
    internal static unsafe void SetTheme(NativeHandle handle, string[] colors, string major, string minor)
    {
        byte[] colorBytes = EncodeStrings(colors);
        byte[] majorBytes = Utf8Z(major);
        byte[] minorBytes = Utf8Z(minor);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* colorPtr = colorBytes)
            fixed (byte* majorPtr = majorBytes)
            fixed (byte* minorPtr = minorBytes)
            {
                // A null colour block crosses as a null pointer with length 0, as in
                // SetSlicerSelection.
                Check(calteto_set_theme(handle.Value, colorPtr, (nuint)(colorBytes?.Length ?? 0), majorPtr, Utf8Len(majorBytes), minorPtr, Utf8Len(minorBytes)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The threaded comment is found by its string id within the sheet; the returned flag is the
    /// native updated byte.
    /// </summary>
    internal static unsafe bool SetThreadedCommentResolved(NativeHandle handle, int sheet, string id, bool resolved)
    {
        byte[] idBytes = Utf8Z(id);
        byte updated;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* i = idBytes)
            {
                Check(calteto_set_threaded_comment_resolved(handle.Value, sheet, i, Utf8Len(idBytes), resolved ? (byte)1 : (byte)0, &updated));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return updated != 0;
    }

    /// <summary>
    /// Start and end are date serials passed as doubles; their order is not checked here.
    /// </summary>
    internal static unsafe bool SetTimelineRange(NativeHandle handle, string name, double startSerial, double endSerial)
    {
        byte[] nameBytes = Utf8Z(name);
        byte changed;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            {
                Check(calteto_set_timeline_range(handle.Value, n, Utf8Len(nameBytes), startSerial, endSerial, &changed));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return changed != 0;
    }

    /// <summary>
    /// The three blocks are parallel, one slot per cell of the range, row-major: tags and nums
    /// cross with their element counts, strs as a string block with its byte length.
    /// </summary>
    internal static unsafe void SetValues(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, byte[] tags, double[] nums, string[] strs)
    {
        // Only the string block may be null; tags and nums have their Length read directly below,
        // so both must be non-null or the call fails inside the try, where the finally still
        // releases the handle.
        byte[]? strsBlock = EncodeStrings(strs);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            // All three arrays are pinned together so the native side can walk them in parallel.
            fixed (byte* t = tags)
            fixed (double* n = nums)
            fixed (byte* s = strsBlock)
            {
                // The range corners and the three blocks go in one call, so the range is written
                // by one native call instead of cell by cell.
                Check(calteto_set_values(handle.Value, sheet, r1, c1, r2, c2, t, (nuint)tags.Length, n, (nuint)nums.Length, s, (nuint)(strsBlock?.Length ?? 0)));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Workbook-level locks for structure and windows, each sent as its own 0 or 1 byte.
    /// </summary>
    internal static void SetWorkbookProtection(NativeHandle handle, bool lockStructure, bool lockWindows)
    {
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_set_workbook_protection(handle.Value, lockStructure ? (byte)1 : (byte)0, lockWindows ? (byte)1 : (byte)0));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Password and user name are encoded as separate strings; the read-only-recommended flag
    /// follows as a byte.
    /// </summary>
    internal static unsafe void SetWriteProtection(NativeHandle handle, string password, string userName, bool readOnlyRecommended)
    {
        byte[] passwordBytes = Utf8Z(password);
        byte[] userBytes = Utf8Z(userName);
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* p = passwordBytes)
            fixed (byte* u = userBytes)
            {
                Check(calteto_set_write_protection(handle.Value, p, Utf8Len(passwordBytes), u, Utf8Len(userBytes), readOnlyRecommended ? (byte)1 : (byte)0));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// First of the getters that return a native buffer. The CaltetoBuf is filled through its
    /// pointer during the call and turned into a string by TakeString only after the reference is
    /// released.
    /// </summary>
    internal static unsafe string ShapeAltText(NativeHandle handle, int sheet, int index)
    {
        // Left unassigned in C#; taking its address lets the native call fill it.
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_alt_text(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        // Conversion runs outside the try, so if TakeString fails the handle reference has already
        // been dropped.
        return TakeString(buf);
    }

    /// <summary>
    /// Anchor comes back as an int buffer converted by TakeInts; this wrapper does not fix how many
    /// ints it holds.
    /// </summary>
    internal static unsafe int[] ShapeAnchor(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_anchor(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>
    /// Count of shapes on the sheet; the shape getters in this file take an index as well as the
    /// sheet.
    /// </summary>
    internal static unsafe int ShapeCount(NativeHandle handle, int sheet)
    {
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_count(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        // Returned as the native call wrote it, with no range check here.
        return v;
    }

    internal static unsafe string ShapeFillColor(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_fill_color(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Flip state comes back as ints from the same buffer pattern as ShapeAnchor rather than as
    /// bools.
    /// </summary>
    internal static unsafe int[] ShapeFlip(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_flip(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    internal static unsafe string ShapeHyperlink(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_hyperlink(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Byte result mapped to bool by testing for nonzero, as with the other flag getters.
    /// </summary>
    internal static unsafe bool ShapeIsTextBox(NativeHandle handle, int sheet, int index)
    {
        byte v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_is_text_box(handle.Value, sheet, index, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v != 0;
    }

    internal static unsafe string ShapeLineColor(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_line_color(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string ShapeName(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_name(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Rotation arrives as a double through a pointer to a stack local.
    /// </summary>
    internal static unsafe double ShapeRotation(NativeHandle handle, int sheet, int index)
    {
        double v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_rotation(handle.Value, sheet, index, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    /// <summary>
    /// Returns the shape's style as XML text, exactly as the native side produced it.
    /// </summary>
    internal static unsafe string ShapeStyleXml(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_style_xml(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string ShapeText(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_text(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string ShapeType(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_shape_type(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Background comes back as raw bytes via TakeBytes; SheetBackgroundFormat reports their format
    /// as a separate string.
    /// </summary>
    internal static unsafe byte[] SheetBackground(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_background(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeBytes(buf);
    }

    internal static unsafe string SheetBackgroundFormat(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_background_format(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Workbook-wide, so it takes no sheet index.
    /// </summary>
    internal static unsafe int SheetCount(NativeHandle handle)
    {
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_count(handle.Value, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    internal static unsafe bool SheetDifferentFirst(NativeHandle handle, int sheet)
    {
        byte v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_different_first(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v != 0;
    }

    internal static unsafe bool SheetDifferentOddEven(NativeHandle handle, int sheet)
    {
        byte v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_different_odd_even(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v != 0;
    }

    internal static unsafe double SheetDyDescent(NativeHandle handle, int sheet)
    {
        double v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_dy_descent(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    internal static unsafe string SheetEvenFooter(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_even_footer(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetEvenHeader(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_even_header(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetFirstFooter(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_first_footer(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetFirstHeader(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_first_header(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetFooter(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_footer(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Several format defaults come back together as one double array via TakeDoubles.
    /// </summary>
    internal static unsafe double[] SheetFormatDefaults(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_format_defaults(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeDoubles(buf);
    }

    internal static unsafe string SheetHeader(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_header(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Maps a sheet name to the int index that most other methods here take; how a missing name is
    /// reported is left to the native call and Check.
    /// </summary>
    internal static unsafe int SheetIndex(NativeHandle handle, string name)
    {
        byte[] nameBytes = Utf8Z(name);
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            fixed (byte* n = nameBytes)
            {
                Check(calteto_sheet_index(handle.Value, n, Utf8Len(nameBytes), &v));
            }
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    /// <summary>
    /// Maps a long runtime id back to an index; SheetRuntimeId goes the other way.
    /// </summary>
    internal static unsafe int SheetIndexOfRuntimeId(NativeHandle handle, long id)
    {
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_index_of_runtime_id(handle.Value, id, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    /// <summary>
    /// Reverse of SheetIndex: index in, name out.
    /// </summary>
    internal static unsafe string SheetName(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_name(handle.Value, index, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe int SheetPageCount(NativeHandle handle, int sheet)
    {
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_page_count(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    /// <summary>
    /// Protection settings come back as one string for the caller to interpret.
    /// </summary>
    internal static unsafe string SheetProtection(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_protection(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Reports only whether a password is set, as a 0 or nonzero byte.
    /// </summary>
    internal static unsafe bool SheetProtectionHasPassword(NativeHandle handle, int sheet)
    {
        byte v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_protection_has_password(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v != 0;
    }

    internal static unsafe bool SheetRightToLeft(NativeHandle handle, int sheet)
    {
        byte v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_right_to_left(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v != 0;
    }

    /// <summary>
    /// Runtime id is a long, unlike the int sheet index, and is what SheetIndexOfRuntimeId accepts.
    /// </summary>
    internal static unsafe long SheetRuntimeId(NativeHandle handle, int sheet)
    {
        long v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_runtime_id(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    internal static unsafe string SheetTabColor(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_tab_color(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetTabColorToken(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_tab_color_token(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetType(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_type(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetUniqueId(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_unique_id(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string SheetViewType(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_view_type(handle.Value, sheet, &buf));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Visibility comes back as one int, unlike the two flags SetSheetVisibility takes; this
    /// wrapper does not decode it.
    /// </summary>
    internal static unsafe int SheetVisibility(NativeHandle handle, int sheet)
    {
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_visibility(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }

    /// <summary>
    /// Returns the zoom percent as written by the native side, the counterpart of SetSheetZoom.
    /// </summary>
    internal static unsafe int SheetZoom(NativeHandle handle, int sheet)
    {
        int v;
        bool held = false;
        try
        {
            handle.DangerousAddRef(ref held);
            Check(calteto_sheet_zoom(handle.Value, sheet, &v));
        }
        finally
        {
            if (held) handle.DangerousRelease();
        }
        return v;
    }
}
