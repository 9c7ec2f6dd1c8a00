/*
 * Wraps native calteto functions for workbook queries, file opening, formula and input text
 * handling, pivot table editing, print settings and protection. Methods that take a NativeHandle
 * share one pattern: take a reference on the handle inside try, read handle.Value, call the native
 * function, pass its status to Check, and release the reference in finally. The output is only
 * converted to a managed result (bool, int, string, array) after that release. Strings are encoded
 * with Utf8Z before any reference is taken, then pinned with fixed and sent as pointer plus
 * Utf8Len length. Methods without a handle (opening, license, formula and input helpers) skip the
 * reference step but still route every status through Check.
 */
using Calteto.Sheets;

namespace Calteto.Sheets.Internal;

/// <summary>Raw P/Invoke bindings to calteto-c — one wrapper per exported function.</summary>
internal static partial class CaltetoNative
{
    /// <summary>
    /// Checks for one sheet whether the native side reports a declared paper size. The result is a
    /// flag byte that the native call writes into a local.
    /// </summary>
    internal static unsafe bool IsPaperSizeDeclared(NativeHandle handle, int sheet)
    {
        // The address of this local is passed out, so C# treats it as assigned after the &
        // expression. The value returned is whatever the native call stores.
        byte declared;
        bool handleAdded = false;
        try
        {
            // handleAdded starts false and is passed by ref, so the finally below can tell whether
            // the reference was actually taken. The add-ref is inside try so a failure after it
            // still reaches the release.
            handle.DangerousAddRef(ref handleAdded);
            // handle.Value is read only after the add-ref succeeded. If Check throws, control goes
            // to finally and the return below is never reached.
            Check(calteto_is_paper_size_declared(handle.Value, sheet, &declared));
        }
        finally
        {
            // Releasing only when handleAdded is true means a failed add-ref is not paired with a
            // release.
            if (handleAdded) handle.DangerousRelease();
        }
        // Any nonzero byte counts as true: 0 gives false, while 1 or 2 give true.
        return declared != 0;
    }

    /// <summary>
    /// Same pattern as IsPaperSizeDeclared, with a row index added. The row is forwarded as given,
    /// with no range check here.
    /// </summary>
    internal static unsafe bool IsRowHeightCustom(NativeHandle handle, int sheet, int row)
    {
        byte custom;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_is_row_height_custom(handle.Value, sheet, row, &custom));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return custom != 0;
    }

    /// <summary>
    /// Row-level hidden flag, read through the same add-ref, Check, release and nonzero test
    /// sequence.
    /// </summary>
    internal static unsafe bool IsRowHidden(NativeHandle handle, int sheet, int row)
    {
        byte hidden;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_is_row_hidden(handle.Value, sheet, row, &hidden));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return hidden != 0;
    }

    /// <summary>
    /// Sheet-level protection flag. ProtectSheet and ProtectSheetOptions further down are the calls
    /// that set it through this same handle.
    /// </summary>
    internal static unsafe bool IsSheetProtected(NativeHandle handle, int sheet)
    {
        byte isProtected;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_is_sheet_protected(handle.Value, sheet, &isProtected));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return isProtected != 0;
    }

    /// <summary>
    /// Workbook-level flag, so only the handle is sent and no sheet index. ProtectWorkbook's
    /// lockStructure argument is the matching setter in this class.
    /// </summary>
    internal static unsafe bool IsWorkbookStructureLocked(NativeHandle handle)
    {
        byte locked;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_is_workbook_structure_locked(handle.Value, &locked));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return locked != 0;
    }

    /// <summary>
    /// Workbook-level counterpart to IsWorkbookStructureLocked, paired with ProtectWorkbook's
    /// lockWindows argument.
    /// </summary>
    internal static unsafe bool IsWorkbookWindowsLocked(NativeHandle handle)
    {
        byte locked;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_is_workbook_windows_locked(handle.Value, &locked));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return locked != 0;
    }

    /// <summary>
    /// Takes no workbook handle, so there is no reference to manage. The native call fills buf
    /// directly.
    /// </summary>
    internal static unsafe string LicenseStatus()
    {
        CaltetoBuf buf;
        // If Check throws, TakeString is never called on buf.
        Check(calteto_license_status(&buf));
        return TakeString(buf);
    }

    /// <summary>
    /// Unlike LicenseStatus, this reads from an open workbook, so the add-ref and release pattern
    /// wraps the call.
    /// </summary>
    internal static unsafe string Locale(NativeHandle handle)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_locale(handle.Value, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        // buf is converted only after the handle reference has been released. From this point the
        // string depends on buf alone, not on the handle.
        return TakeString(buf);
    }

    /// <summary>
    /// Converts a formula between forms for a locale tag, with no workbook involved. toCanonical
    /// picks the direction and is sent as one byte.
    /// </summary>
    internal static unsafe string LocalizeFormula(string formula, string localeTag, bool toCanonical)
    {
        // Both strings are encoded before the fixed blocks, so the pins cover only the native call
        // itself.
        var formulaBytes = Utf8Z(formula);
        var localeBytes = Utf8Z(localeTag);
        CaltetoBuf buf;
        fixed (byte* formulaPtr = formulaBytes)
        fixed (byte* localePtr = localeBytes)
        {
            // Each string goes as a pinned pointer plus its Utf8Len length. The bool becomes 1 for
            // true and 0 for false.
            Check(calteto_localize_formula(formulaPtr, Utf8Len(formulaBytes), localePtr, Utf8Len(localeBytes), toCanonical ? (byte)1 : (byte)0, &buf));
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Has no output value, and no unsafe modifier because it takes no addresses. The four corner
    /// indices go through unchanged, with no ordering or range check here.
    /// </summary>
    internal static void MergeRegion(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2)
    {
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_merge_region(handle.Value, sheet, r1, c1, r2, c2));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The native side returns a buffer that TakeInts turns into a flat int array. Any grouping of
    /// those ints is left to the caller.
    /// </summary>
    internal static unsafe int[] MergedRegions(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_merged_regions(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>
    /// Forwards both sheet positions unchanged. Whether from equal to to or an index out of range
    /// is an error is up to the native side and Check.
    /// </summary>
    internal static void MoveSheet(NativeHandle handle, int from, int to)
    {
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_move_sheet(handle.Value, from, to));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Returns a string array built by TakeStrings from one native buffer. The index is not checked
    /// here against NameCount.
    /// </summary>
    internal static unsafe string[] NameAt(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_name_at(handle.Value, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeStrings(buf);
    }

    /// <summary>
    /// Count written into an int local. It can serve as the bound for NameAt indices, which this
    /// class does not enforce.
    /// </summary>
    internal static unsafe int NameCount(NativeHandle handle)
    {
        int count;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_name_count(handle.Value, &count));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>
    /// Count of named styles, read the same way as NameCount.
    /// </summary>
    internal static unsafe int NamedStyleCount(NativeHandle handle)
    {
        int count;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_named_style_count(handle.Value, &count));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>
    /// styleId is written by the native call and returned only after Check has returned. No
    /// sentinel value for an unknown name is handled here.
    /// </summary>
    internal static unsafe int NamedStyleId(NativeHandle handle, string name)
    {
        // Encoding the name happens before the try, so an exception from Utf8Z occurs before any
        // reference is taken.
        var bytes = Utf8Z(name);
        int styleId;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            // Here the pin sits inside try, after the add-ref. The bytes stay fixed only while the
            // native call runs.
            fixed (byte* ptr = bytes)
            {
                Check(calteto_named_style_id(handle.Value, ptr, Utf8Len(bytes), &styleId));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return styleId;
    }

    /// <summary>
    /// Takes no sheet or index, only the workbook handle, and returns the native buffer as a
    /// string.
    /// </summary>
    internal static unsafe string OdsUntranslatedFormula(NativeHandle handle)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_ods_untranslated_formula(handle.Value, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Workbook-wide count with no sheet argument, unlike PictureCount which is per sheet.
    /// </summary>
    internal static unsafe int OleCount(NativeHandle handle)
    {
        int count;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_ole_count(handle.Value, &count));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>
    /// Returns raw bytes through TakeBytes instead of a string, with no text decoding at this
    /// level.
    /// </summary>
    internal static unsafe byte[] OleData(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_ole_data(handle.Value, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeBytes(buf);
    }

    /// <summary>
    /// Shares its index parameter with OleData and OleProgId. Each call takes and releases its own
    /// handle reference.
    /// </summary>
    internal static unsafe string OleName(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_ole_name(handle.Value, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Same shape as OleName, calling a different native function.
    /// </summary>
    internal static unsafe string OleProgId(NativeHandle handle, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_ole_prog_id(handle.Value, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Has no NativeHandle yet, so there is no add-ref. The native side writes a 64-bit value into
    /// a local, and that value is returned as a plain long.
    /// </summary>
    internal static unsafe long Open(string path)
    {
        var bytes = Utf8Z(path);
        long handle;
        fixed (byte* ptr = bytes)
        {
            // The path is sent as pinned bytes plus length. The handle is returned only if Check
            // does not throw.
            Check(calteto_open(ptr, Utf8Len(bytes), &handle));
        }
        return handle;
    }

    /// <summary>
    /// Opens from memory, with a format string naming the content type for the native side.
    /// </summary>
    internal static unsafe long OpenBytes(byte[] data, string format)
    {
        var formatBytes = Utf8Z(format);
        long handle;
        // The pins end with this block, so the native side must not keep dataPtr or formatPtr after
        // the call returns.
        fixed (byte* dataPtr = data)
        fixed (byte* formatPtr = formatBytes)
        {
            // data?.Length ?? 0 turns a null array into length 0, and fixed over a null or empty
            // array gives a null pointer. For example, data = null sends (null, 0). A 10-byte
            // array sends its first element's address and 10.
            Check(calteto_open_bytes(dataPtr, (nuint)(data?.Length ?? 0), formatPtr, Utf8Len(formatBytes), &handle));
        }
        return handle;
    }

    /// <summary>
    /// Same as OpenBytes with a password added as a third pinned buffer.
    /// </summary>
    internal static unsafe long OpenBytesPassword(byte[] data, string format, string password)
    {
        var formatBytes = Utf8Z(format);
        var passwordBytes = Utf8Z(password);
        long handle;
        fixed (byte* dataPtr = data)
        fixed (byte* formatPtr = formatBytes)
        fixed (byte* passwordPtr = passwordBytes)
        {
            // All three pins stay in place for the duration of this one call. The null-data rule
            // from OpenBytes applies here too.
            Check(calteto_open_bytes_password(dataPtr, (nuint)(data?.Length ?? 0), formatPtr, Utf8Len(formatBytes), passwordPtr, Utf8Len(passwordBytes), &handle));
        }
        return handle;
    }

    /// <summary>
    /// Path-based open with a password. Both strings are encoded first, then pinned together.
    /// </summary>
    internal static unsafe long OpenPassword(string path, string password)
    {
        var pathBytes = Utf8Z(path);
        var passwordBytes = Utf8Z(password);
        long handle;
        fixed (byte* pathPtr = pathBytes)
        fixed (byte* passwordPtr = passwordBytes)
        {
            Check(calteto_open_password(pathPtr, Utf8Len(pathBytes), passwordPtr, Utf8Len(passwordBytes), &handle));
        }
        return handle;
    }

    /// <summary>
    /// Returns the margins as a double array from TakeDoubles. How many values there are and their
    /// order are set by the native buffer.
    /// </summary>
    internal static unsafe double[] PageMargins(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_page_margins(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeDoubles(buf);
    }

    /// <summary>
    /// Returns true when the native side writes a nonzero downThenOver byte, and false for 0.
    /// </summary>
    internal static unsafe bool PageOrder(NativeHandle handle, int sheet)
    {
        byte downThenOver;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_page_order(handle.Value, sheet, &downThenOver));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return downThenOver != 0;
    }

    /// <summary>
    /// The scale is returned as the native side writes it, with no range check here.
    /// </summary>
    internal static unsafe int PageScale(NativeHandle handle, int sheet)
    {
        int scale;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_page_scale(handle.Value, sheet, &scale));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return scale;
    }

    /// <summary>
    /// An int code from the native side. IsPaperSizeDeclared tells whether the sheet declares one.
    /// </summary>
    internal static unsafe int PaperSize(NativeHandle handle, int sheet)
    {
        int size;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_paper_size(handle.Value, sheet, &size));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return size;
    }

    /// <summary>
    /// A text helper with no workbook handle. It sends one encoded string and returns the native
    /// result as a string.
    /// </summary>
    internal static unsafe string ParseInput(string text)
    {
        var bytes = Utf8Z(text);
        CaltetoBuf buf;
        fixed (byte* ptr = bytes)
        {
            Check(calteto_parse_input(ptr, Utf8Len(bytes), &buf));
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Int array from TakeInts for one picture, chosen by sheet and index.
    /// </summary>
    internal static unsafe int[] PictureAnchor(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_picture_anchor(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>
    /// Same call shape as PictureAnchor but uses a separate native function. Each returns its own
    /// int array.
    /// </summary>
    internal static unsafe int[] PictureAnchorFull(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_picture_anchor_full(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>
    /// Per-sheet picture count, which can bound the index passed to the picture getters. Nothing
    /// here enforces that bound.
    /// </summary>
    internal static unsafe int PictureCount(NativeHandle handle, int sheet)
    {
        int count;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_picture_count(handle.Value, sheet, &count));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>
    /// Picture content as raw bytes. PictureFormat returns the matching format string for the same
    /// sheet and index.
    /// </summary>
    internal static unsafe byte[] PictureData(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_picture_data(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeBytes(buf);
    }

    internal static unsafe string PictureFormat(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_picture_format(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// String returned from the native buffer for this picture, taken after the handle reference is
    /// released.
    /// </summary>
    internal static unsafe string PictureLinkTarget(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_picture_link_target(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Pivot edits report through two channels: the status goes to Check, and a separate ok byte is
    /// returned as a bool. A call can pass Check yet return false when the native side writes 0
    /// into ok.
    /// </summary>
    internal static unsafe bool PivotAddCalculatedField(NativeHandle handle, int sheet, int index, string name, string formula)
    {
        var nameBytes = Utf8Z(name);
        var formulaBytes = Utf8Z(formula);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* namePtr = nameBytes)
            fixed (byte* formulaPtr = formulaBytes)
            {
                // Both pins and the handle reference are held only across this call.
                Check(calteto_pivot_add_calculated_field(handle.Value, sheet, index, namePtr, Utf8Len(nameBytes), formulaPtr, Utf8Len(formulaBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Three strings encoded up front, then pinned in the same order they are passed: field, name,
    /// formula.
    /// </summary>
    internal static unsafe bool PivotAddCalculatedItem(NativeHandle handle, int sheet, int index, string field, string name, string formula)
    {
        var fieldBytes = Utf8Z(field);
        var nameBytes = Utf8Z(name);
        var formulaBytes = Utf8Z(formula);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* fieldPtr = fieldBytes)
            fixed (byte* namePtr = nameBytes)
            fixed (byte* formulaPtr = formulaBytes)
            {
                Check(calteto_pivot_add_calculated_item(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldBytes), namePtr, Utf8Len(nameBytes), formulaPtr, Utf8Len(formulaBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// customName is encoded like the other strings. What an empty value means is up to the native
    /// side.
    /// </summary>
    internal static unsafe bool PivotAddDataField(NativeHandle handle, int sheet, int index, string field, string aggregation, string customName)
    {
        var fieldBytes = Utf8Z(field);
        var aggregationBytes = Utf8Z(aggregation);
        var customNameBytes = Utf8Z(customName);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* fieldPtr = fieldBytes)
            fixed (byte* aggregationPtr = aggregationBytes)
            fixed (byte* customNamePtr = customNameBytes)
            {
                Check(calteto_pivot_add_data_field(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldBytes), aggregationPtr, Utf8Len(aggregationBytes), customNamePtr, Utf8Len(customNameBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// The area string selects where the field goes and is forwarded as bytes, with no check
    /// against a fixed set here.
    /// </summary>
    internal static unsafe bool PivotAddField(NativeHandle handle, int sheet, int index, string field, string area)
    {
        var fieldBytes = Utf8Z(field);
        var areaBytes = Utf8Z(area);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* fieldPtr = fieldBytes)
            fixed (byte* areaPtr = areaBytes)
            {
                Check(calteto_pivot_add_field(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldBytes), areaPtr, Utf8Len(areaBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Count of pivots on one sheet, which can bound the index in the pivot methods. Nothing here
    /// enforces that bound.
    /// </summary>
    internal static unsafe int PivotCount(NativeHandle handle, int sheet)
    {
        int count;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_count(handle.Value, sheet, &count));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return count;
    }

    /// <summary>
    /// Date grouping. The by string is passed as encoded bytes and is not interpreted here.
    /// </summary>
    internal static unsafe bool PivotGroupFieldDate(NativeHandle handle, int sheet, int index, string field, string by)
    {
        var fieldBytes = Utf8Z(field);
        var byBytes = Utf8Z(by);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* fieldPtr = fieldBytes)
            fixed (byte* byPtr = byBytes)
            {
                Check(calteto_pivot_group_field_date(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldBytes), byPtr, Utf8Len(byBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// The three doubles go through unchanged, so checks such as start before end or a positive
    /// interval are left to the native side.
    /// </summary>
    internal static unsafe bool PivotGroupFieldNumeric(NativeHandle handle, int sheet, int index, string field, double start, double end, double interval)
    {
        var fieldBytes = Utf8Z(field);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* fieldPtr = fieldBytes)
            {
                Check(calteto_pivot_group_field_numeric(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldBytes), start, end, interval, &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Returns the int the native call writes. Any value meaning not found would come from the
    /// native side, since none is handled here.
    /// </summary>
    internal static unsafe int PivotIndexByName(NativeHandle handle, int sheet, string name)
    {
        var bytes = Utf8Z(name);
        int result;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_index_by_name(handle.Value, sheet, ptr, Utf8Len(bytes), &result));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return result;
    }

    /// <summary>
    /// Pivot description as one string, taken from the buffer after release.
    /// </summary>
    internal static unsafe string PivotInfo(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_info(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Returns a string array via TakeStrings for one field of one pivot.
    /// </summary>
    internal static unsafe string[] PivotItemFilter(NativeHandle handle, int sheet, int index, string field)
    {
        var bytes = Utf8Z(field);
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_item_filter(handle.Value, sheet, index, ptr, Utf8Len(bytes), &buf));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeStrings(buf);
    }

    internal static unsafe string PivotLocation(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_location(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Reorders within an area. from and to are positions forwarded unchanged, and the ok byte
    /// reports the outcome.
    /// </summary>
    internal static unsafe bool PivotMoveField(NativeHandle handle, int sheet, int index, string area, int from, int to)
    {
        var bytes = Utf8Z(area);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_move_field(handle.Value, sheet, index, ptr, Utf8Len(bytes), from, to, &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Name read for the pivot at this index. PivotIndexByName goes the other way, from a name back
    /// to an index.
    /// </summary>
    internal static unsafe string PivotName(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_name(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Single string result, unlike PivotItemFilter, which returns an array for a field.
    /// </summary>
    internal static unsafe string PivotPageFilter(NativeHandle handle, int sheet, int index, string field)
    {
        var bytes = Utf8Z(field);
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_page_filter(handle.Value, sheet, index, ptr, Utf8Len(bytes), &buf));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// The int written by the native call is returned as is. The name groups is the only label the
    /// code gives it.
    /// </summary>
    internal static unsafe int PivotRefresh(NativeHandle handle, int sheet, int index)
    {
        int groups;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_refresh(handle.Value, sheet, index, &groups));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return groups;
    }

    /// <summary>
    /// Removal mirrors PivotAddCalculatedField and reports through the same ok byte.
    /// </summary>
    internal static unsafe bool PivotRemoveCalculatedField(NativeHandle handle, int sheet, int index, string name)
    {
        var bytes = Utf8Z(name);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_remove_calculated_field(handle.Value, sheet, index, ptr, Utf8Len(bytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Removal mirrors PivotAddCalculatedItem, with field then name pinned in that order.
    /// </summary>
    internal static unsafe bool PivotRemoveCalculatedItem(NativeHandle handle, int sheet, int index, string field, string name)
    {
        var fieldBytes = Utf8Z(field);
        var nameBytes = Utf8Z(name);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* fieldPtr = fieldBytes)
            fixed (byte* namePtr = nameBytes)
            {
                Check(calteto_pivot_remove_calculated_item(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldBytes), namePtr, Utf8Len(nameBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Removes by area plus position, not by field name.
    /// </summary>
    internal static unsafe bool PivotRemoveField(NativeHandle handle, int sheet, int index, string area, int position)
    {
        var bytes = Utf8Z(area);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_remove_field(handle.Value, sheet, index, ptr, Utf8Len(bytes), position, &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Field chosen by area and position, as in PivotRemoveField. The caption goes as a second
    /// pinned string.
    /// </summary>
    internal static unsafe bool PivotSetFieldCaption(NativeHandle handle, int sheet, int index, string area, int position, string caption)
    {
        var areaBytes = Utf8Z(area);
        var captionBytes = Utf8Z(caption);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* areaPtr = areaBytes)
            fixed (byte* captionPtr = captionBytes)
            {
                Check(calteto_pivot_set_field_caption(handle.Value, sheet, index, areaPtr, Utf8Len(areaBytes), position, captionPtr, Utf8Len(captionBytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// show becomes 1 or 0 before the call. The ok byte comes back separately from that input flag.
    /// </summary>
    internal static unsafe bool PivotSetFieldSubtotals(NativeHandle handle, int sheet, int index, string area, int position, bool show)
    {
        var areaBytes = Utf8Z(area);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* areaPtr = areaBytes)
            {
                Check(calteto_pivot_set_field_subtotals(handle.Value, sheet, index, areaPtr, Utf8Len(areaBytes), position, show ? (byte)1 : (byte)0, &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Caption only; turning the totals on or off is PivotSetGrandTotals.
    /// </summary>
    internal static unsafe bool PivotSetGrandTotalCaption(NativeHandle handle, int sheet, int index, string caption)
    {
        var bytes = Utf8Z(caption);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_set_grand_total_caption(handle.Value, sheet, index, ptr, Utf8Len(bytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// No strings to pin, so the call sits directly in try. Each bool is sent as one byte, 1 or 0.
    /// </summary>
    internal static unsafe bool PivotSetGrandTotals(NativeHandle handle, int sheet, int index, bool grandTotalRow, bool grandTotalColumn)
    {
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_set_grand_totals(handle.Value, sheet, index, grandTotalRow ? (byte)1 : (byte)0, grandTotalColumn ? (byte)1 : (byte)0, &ok));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// The layout name goes as encoded bytes and is not validated here.
    /// </summary>
    internal static unsafe bool PivotSetLayout(NativeHandle handle, int sheet, int index, string layout)
    {
        var bytes = Utf8Z(layout);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_set_layout(handle.Value, sheet, index, ptr, Utf8Len(bytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// Returns a string through TakeString, like the other pivot getters.
    /// </summary>
    internal static unsafe string PivotSource(NativeHandle handle, int sheet, int index)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_pivot_source(handle.Value, sheet, index, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Takes only a field name. The ok byte reports the outcome, as in the grouping calls.
    /// </summary>
    internal static unsafe bool PivotUngroupField(NativeHandle handle, int sheet, int index, string field)
    {
        var bytes = Utf8Z(field);
        byte ok;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                Check(calteto_pivot_ungroup_field(handle.Value, sheet, index, ptr, Utf8Len(bytes), &ok));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return ok != 0;
    }

    /// <summary>
    /// The print area comes back as a string, taken after the handle reference is released.
    /// </summary>
    internal static unsafe string PrintArea(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_area(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Print flag read as a byte and tested for nonzero, as in the other print flags.
    /// </summary>
    internal static unsafe bool PrintBlackAndWhite(NativeHandle handle, int sheet)
    {
        byte flag;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_black_and_white(handle.Value, sheet, &flag));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>
    /// Returns an int array from TakeInts instead of a single flag. Its length is set by the native
    /// buffer.
    /// </summary>
    internal static unsafe int[] PrintCentered(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_centered(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeInts(buf);
    }

    /// <summary>
    /// An int mode returned unchanged, with no mapping to named values here.
    /// </summary>
    internal static unsafe int PrintComments(NativeHandle handle, int sheet)
    {
        int mode;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_comments(handle.Value, sheet, &mode));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return mode;
    }

    internal static unsafe bool PrintDraft(NativeHandle handle, int sheet)
    {
        byte flag;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_draft(handle.Value, sheet, &flag));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>
    /// Same shape as PrintComments: an int mode passed through.
    /// </summary>
    internal static unsafe int PrintErrors(NativeHandle handle, int sheet)
    {
        int mode;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_errors(handle.Value, sheet, &mode));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return mode;
    }

    /// <summary>
    /// One of several print flags that share the byte-to-bool conversion.
    /// </summary>
    internal static unsafe bool PrintGridlines(NativeHandle handle, int sheet)
    {
        byte flag;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_gridlines(handle.Value, sheet, &flag));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return flag != 0;
    }

    internal static unsafe bool PrintHeadings(NativeHandle handle, int sheet)
    {
        byte flag;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_headings(handle.Value, sheet, &flag));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return flag != 0;
    }

    /// <summary>
    /// The resolution int is returned without range checking.
    /// </summary>
    internal static unsafe int PrintResolution(NativeHandle handle, int sheet)
    {
        int dpi;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_resolution(handle.Value, sheet, &dpi));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return dpi;
    }

    /// <summary>
    /// Column titles as a string. PrintTitleRows uses the same shape for rows.
    /// </summary>
    internal static unsafe string PrintTitleColumns(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_title_columns(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    internal static unsafe string PrintTitleRows(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_print_title_rows(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }

    /// <summary>
    /// Protects with no password or options argument. ProtectSheetOptions is the fuller form.
    /// </summary>
    internal static void ProtectSheet(NativeHandle handle, int sheet)
    {
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_protect_sheet(handle.Value, sheet));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// optionsJson is encoded and passed as bytes. This method does not parse or check it as JSON.
    /// </summary>
    internal static unsafe void ProtectSheetOptions(NativeHandle handle, int sheet, string password, string optionsJson)
    {
        var passwordBytes = Utf8Z(password);
        var optionsBytes = Utf8Z(optionsJson);
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* passwordPtr = passwordBytes)
            fixed (byte* optionsPtr = optionsBytes)
            {
                Check(calteto_protect_sheet_options(handle.Value, sheet, passwordPtr, Utf8Len(passwordBytes), optionsPtr, Utf8Len(optionsBytes)));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Password plus two lock flags. These flags are what IsWorkbookStructureLocked and
    /// IsWorkbookWindowsLocked read back.
    /// </summary>
    internal static unsafe void ProtectWorkbook(NativeHandle handle, string password, bool lockStructure, bool lockWindows)
    {
        var bytes = Utf8Z(password);
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            fixed (byte* ptr = bytes)
            {
                // Each bool becomes 1 or 0. For example, lockStructure true and lockWindows false
                // send 1 and 0.
                Check(calteto_protect_workbook(handle.Value, ptr, Utf8Len(bytes), lockStructure ? (byte)1 : (byte)0, lockWindows ? (byte)1 : (byte)0));
            }
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Protected ranges for one sheet, returned as a single string from the native buffer after the
    /// handle reference is released.
    /// </summary>
    internal static unsafe string ProtectedRanges(NativeHandle handle, int sheet)
    {
        CaltetoBuf buf;
        bool handleAdded = false;
        try
        {
            handle.DangerousAddRef(ref handleAdded);
            Check(calteto_protected_ranges(handle.Value, sheet, &buf));
        }
        finally
        {
            if (handleAdded) handle.DangerousRelease();
        }
        return TakeString(buf);
    }
}
