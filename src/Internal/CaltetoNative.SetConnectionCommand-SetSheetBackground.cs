/*
 * Forwards typed setters for a workbook's native state to the calteto_set_* functions, one wrapper
 * per function. Every wrapper except SetLicense follows the same sequence. It converts strings
 * with Utf8Z, or string arrays with EncodeStrings, takes a reference on the handle with
 * DangerousAddRef, and pins the managed buffers with fixed. It then passes each pointer with its
 * length to the native call, hands the native status to Check, and releases the reference in
 * finally only if it was added. Booleans cross as bytes 1 or 0, and bool results come from a
 * native byte where any nonzero value means true.
 */
namespace Calteto.Sheets.Internal;

internal static partial class CaltetoNative
{
    /// <summary>
    /// Returns the native ok flag as a bool: a 0 byte gives false, and 1 or any other nonzero byte
    /// gives true.
    /// </summary>
    internal static bool SetConnectionCommand(NativeHandle handle, string name, string command)
    {
        // Both strings are converted before the try block, so if a conversion throws, no handle
        // reference has been taken and the finally block has nothing to undo.
        var nameZ = Utf8Z(name); var commandZ = Utf8Z(command);
        // added stays false unless DangerousAddRef actually takes the reference, so finally skips
        // DangerousRelease when the add itself fails.
        bool added = false;
        try
        {
            // The reference keeps the handle from being released by another thread while
            // handle.Value is in use by native code; the DangerousRelease in finally balances it.
            handle.DangerousAddRef(ref added);
            // The fixed statements pin both buffers so the garbage collector cannot move them
            // during the native call. ok is a stack local whose address is passed so the call can
            // set it, and it is read only after Check has returned. The return inside try still
            // runs finally, so the reference is released after the result is taken.
            unsafe { fixed (byte* namePtr = nameZ) fixed (byte* commandPtr = commandZ) { byte ok; Check(calteto_set_connection_command(handle.Value, namePtr, Utf8Len(nameZ), commandPtr, Utf8Len(commandZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Same shape as SetConnectionCommand, but the second string is a connection string; the bool
    /// result again comes from the native ok byte.
    /// </summary>
    internal static bool SetConnectionString(NativeHandle handle, string name, string connection)
    {
        var nameZ = Utf8Z(name); var connectionZ = Utf8Z(connection);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // Each Utf8Len value directly follows its pointer, so the name pair and the connection
            // pair reach native code in that order.
            unsafe { fixed (byte* namePtr = nameZ) fixed (byte* connectionPtr = connectionZ) { byte ok; Check(calteto_set_connection_string(handle.Value, namePtr, Utf8Len(nameZ), connectionPtr, Utf8Len(connectionZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Returns nothing; value is narrowed to a byte, true to 1 and false to 0, because the native
    /// parameter is a byte and not a managed bool.
    /// </summary>
    internal static void SetCustomPropertyBool(NativeHandle handle, string name, bool value)
    {
        var nameZ = Utf8Z(name);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) { Check(calteto_set_custom_property_bool(handle.Value, namePtr, Utf8Len(nameZ), value ? (byte)1 : (byte)0)); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// The date crosses as text, not as a number; whatever isoDate holds is converted by Utf8Z and
    /// passed on unchanged.
    /// </summary>
    internal static void SetCustomPropertyDate(NativeHandle handle, string name, string isoDate)
    {
        var nameZ = Utf8Z(name); var isoDateZ = Utf8Z(isoDate);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) fixed (byte* isoDatePtr = isoDateZ) { Check(calteto_set_custom_property_date(handle.Value, namePtr, Utf8Len(nameZ), isoDatePtr, Utf8Len(isoDateZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// value is passed as a plain double with no conversion; only name needs a buffer, so one fixed
    /// statement is enough.
    /// </summary>
    internal static void SetCustomPropertyNumber(NativeHandle handle, string name, double value)
    {
        var nameZ = Utf8Z(name);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) { Check(calteto_set_custom_property_number(handle.Value, namePtr, Utf8Len(nameZ), value)); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Name and value each get their own converted buffer and length, and both are pinned together
    /// for the single native call.
    /// </summary>
    internal static void SetCustomPropertyText(NativeHandle handle, string name, string value)
    {
        var nameZ = Utf8Z(name); var valueZ = Utf8Z(value);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) fixed (byte* valuePtr = valueZ) { Check(calteto_set_custom_property_text(handle.Value, namePtr, Utf8Len(nameZ), valuePtr, Utf8Len(valueZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// The whole JSON document goes across as one string; its content is not inspected here, only
    /// converted and pinned.
    /// </summary>
    internal static void SetCustomTableStylesJson(NativeHandle handle, string json)
    {
        var jsonZ = Utf8Z(json);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* jsonPtr = jsonZ) { Check(calteto_set_custom_table_styles_json(handle.Value, jsonPtr, Utf8Len(jsonZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Unlike the per-sheet setters, this one takes no sheet index; on becomes byte 1 or 0.
    /// </summary>
    internal static void SetDate1904(NativeHandle handle, bool on)
    {
        bool added = false;
        // No strings are involved, so there is nothing to pin and no unsafe block is needed; the
        // try holds just the add-ref and the call.
        try { handle.DangerousAddRef(ref added); Check(calteto_set_date1904(handle.Value, on ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// sheet and width are passed through exactly as given.
    /// </summary>
    internal static void SetDefaultColWidth(NativeHandle handle, int sheet, double width)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_default_col_width(handle.Value, sheet, width)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// The font description is sent as JSON text through the same convert-and-pin path used for the
    /// other strings.
    /// </summary>
    internal static void SetDefaultFont(NativeHandle handle, string json)
    {
        var jsonZ = Utf8Z(json);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* jsonPtr = jsonZ) { Check(calteto_set_default_font(handle.Value, jsonPtr, Utf8Len(jsonZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// points is a double passed straight through with the sheet index.
    /// </summary>
    internal static void SetDefaultRowHeight(NativeHandle handle, int sheet, double points)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_default_row_height(handle.Value, sheet, points)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// custom is sent in its own native call, separate from the height set by SetDefaultRowHeight,
    /// as byte 1 for true or 0 for false.
    /// </summary>
    internal static void SetDefaultRowHeightCustom(NativeHandle handle, int sheet, bool custom)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_default_row_height_custom(handle.Value, sheet, custom ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// key and value are converted in that order, and their pointer-length pairs keep the same
    /// order in the native call.
    /// </summary>
    internal static void SetDocProperty(NativeHandle handle, string key, string value)
    {
        var keyZ = Utf8Z(key); var valueZ = Utf8Z(value);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* keyPtr = keyZ) fixed (byte* valuePtr = valueZ) { Check(calteto_set_doc_property(handle.Value, keyPtr, Utf8Len(keyZ), valuePtr, Utf8Len(valueZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// index is passed as given; the result reports whether the native call set a nonzero ok byte.
    /// </summary>
    internal static bool SetExternalLinkSource(NativeHandle handle, int index, string newPath)
    {
        var newPathZ = Utf8Z(newPath);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* newPathPtr = newPathZ) { byte ok; Check(calteto_set_external_link_source(handle.Value, index, newPathPtr, Utf8Len(newPathZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// number is passed as a plain int with no offset or adjustment applied here.
    /// </summary>
    internal static void SetFirstPageNumber(NativeHandle handle, int sheet, int number)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_first_page_number(handle.Value, sheet, number)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// width and height follow the sheet index as two separate ints in that order.
    /// </summary>
    internal static void SetFitToPage(NativeHandle handle, int sheet, int width, int height)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_fit_to_page(handle.Value, sheet, width, height)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// EncodeStrings packs the formulas array into one byte blob instead of converting each string,
    /// so the native call gets a single pointer and the blob's total byte length.
    /// </summary>
    internal static void SetFormulas(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string[] formulas)
    {
        var blob = EncodeStrings(formulas);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // In C#, fixed on a null or empty array yields a null pointer, and blob?.Length ?? 0
            // turns a null blob into length 0, so that case reaches native code as (null, 0).
            unsafe { fixed (byte* blobPtr = blob) { Check(calteto_set_formulas(handle.Value, sheet, r1, c1, r2, c2, blobPtr, (nuint)(blob?.Length ?? 0))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// freezeRow and freezeCol go across as given, and this wrapper returns nothing to say whether
    /// the panes were applied.
    /// </summary>
    internal static void SetFreezePanes(NativeHandle handle, int sheet, int freezeRow, int freezeCol)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_freeze_panes(handle.Value, sheet, freezeRow, freezeCol)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Pins three buffers at once: section text, raw picture bytes and format text. data is sent as
    /// is, and its byte count comes from the array itself.
    /// </summary>
    internal static bool SetHeaderFooterPicture(NativeHandle handle, int sheet, string section, byte[] data, string format, double widthPt, double heightPt)
    {
        var sectionZ = Utf8Z(section); var formatZ = Utf8Z(format);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // A null data array pins to a null pointer and data?.Length ?? 0 gives length 0, so
            // native code sees (null, 0). widthPt and heightPt follow the format pair, and ok is
            // returned as a bool.
            unsafe { fixed (byte* sectionPtr = sectionZ) fixed (byte* dataPtr = data) fixed (byte* formatPtr = formatZ) { byte ok; Check(calteto_set_header_footer_picture(handle.Value, sheet, sectionPtr, Utf8Len(sectionZ), dataPtr, (nuint)(data?.Length ?? 0), formatPtr, Utf8Len(formatZ), widthPt, heightPt, &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// All three strings are converted before the handle reference is taken, so a conversion that
    /// throws leaves nothing to release.
    /// </summary>
    internal static void SetHyperlink(NativeHandle handle, int sheet, int row, int col, string address, string display, string tooltip)
    {
        var addressZ = Utf8Z(address); var displayZ = Utf8Z(display); var tooltipZ = Utf8Z(tooltip);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // The three fixed pointers are declared in one statement, and each is followed by its
            // own Utf8Len, which keeps the address, display and tooltip pairs in that order.
            unsafe { fixed (byte* addressPtr = addressZ) fixed (byte* displayPtr = displayZ) fixed (byte* tooltipPtr = tooltipZ) { Check(calteto_set_hyperlink(handle.Value, sheet, row, col, addressPtr, Utf8Len(addressZ), displayPtr, Utf8Len(displayZ), tooltipPtr, Utf8Len(tooltipZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// enabled becomes a byte, while maxIter and maxChange are passed unchanged; all three go in
    /// one native call.
    /// </summary>
    internal static void SetIterativeCalc(NativeHandle handle, bool enabled, int maxIter, double maxChange)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_iterative_calc(handle.Value, enabled ? (byte)1 : (byte)0, maxIter, maxChange)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Works without a NativeHandle, so there is no add-ref or release. token is raw bytes whose
    /// length comes from the array, and platform is converted like the other strings.
    /// </summary>
    internal static string SetLicense(byte[] token, string platform)
    {
        // warnings is handed to the native call by address and afterwards passed to TakeString,
        // whose result becomes the return value.
        var np = Utf8Z(platform); CaltetoBuf warnings;
        // A null token pins to a null pointer and is sent with length 0.
        unsafe { fixed (byte* pt = token) fixed (byte* pp = np) { Check(calteto_set_license(pt, (nuint)(token?.Length ?? 0), pp, Utf8Len(np), &warnings)); } }
        // TakeString runs only after Check has returned, so the buffer is read only once the
        // native status has passed through Check.
        return TakeString(warnings);
    }
    /// <summary>
    /// tag is converted and pinned like any other string argument; nothing is returned.
    /// </summary>
    internal static void SetLocale(NativeHandle handle, string tag)
    {
        var tagZ = Utf8Z(tag);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* tagPtr = tagZ) { Check(calteto_set_locale(handle.Value, tagPtr, Utf8Len(tagZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// styleId follows the name pair as a plain int.
    /// </summary>
    internal static void SetNamedStyle(NativeHandle handle, string name, int styleId)
    {
        var nameZ = Utf8Z(name);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) { Check(calteto_set_named_style(handle.Value, namePtr, Utf8Len(nameZ), styleId)); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// The doubles are pinned directly as a double* with no conversion, and the length sent is the
    /// element count, not a byte count: an array of 6 values sends 6.
    /// </summary>
    internal static void SetNumbers(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, double[] data)
    {
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // r1, c1, r2 and c2 pass through unchanged, and a null data array reaches native code
            // as a null pointer with count 0.
            unsafe { fixed (double* dataPtr = data) { Check(calteto_set_numbers(handle.Value, sheet, r1, c1, r2, c2, dataPtr, (nuint)(data?.Length ?? 0))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// data is raw bytes sent with its array length; the bool mirrors the native ok flag.
    /// </summary>
    internal static bool SetOleData(NativeHandle handle, int index, byte[] data)
    {
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* dataPtr = data) { byte ok; Check(calteto_set_ole_data(handle.Value, index, dataPtr, (nuint)(data?.Length ?? 0), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// All six margins are doubles passed in the order left, right, top, bottom, header, footer, so
    /// call sites must keep that order.
    /// </summary>
    internal static void SetPageMargins(NativeHandle handle, int sheet, double left, double right, double top, double bottom, double header, double footer)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_page_margins(handle.Value, sheet, left, right, top, bottom, header, footer)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// overThenDown true is sent as 1 and false as 0.
    /// </summary>
    internal static void SetPageOrder(NativeHandle handle, int sheet, bool overThenDown)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_page_order(handle.Value, sheet, overThenDown ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// landscape maps the same way to a single byte.
    /// </summary>
    internal static void SetPageOrientation(NativeHandle handle, int sheet, bool landscape)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_page_orientation(handle.Value, sheet, landscape ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// scale is forwarded as an int without change.
    /// </summary>
    internal static void SetPageScale(NativeHandle handle, int sheet, int scale)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_page_scale(handle.Value, sheet, scale)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// code is passed through as an int with no mapping.
    /// </summary>
    internal static void SetPaperSize(NativeHandle handle, int sheet, int code)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_paper_size(handle.Value, sheet, code)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// The return value comes from the native ok byte, and 0 gives false.
    /// </summary>
    internal static bool SetPictureLinkTarget(NativeHandle handle, int sheet, int index, string target)
    {
        var targetZ = Utf8Z(target);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* targetPtr = targetZ) { byte ok; Check(calteto_set_picture_link_target(handle.Value, sheet, index, targetPtr, Utf8Len(targetZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// ascending and byValueDataField are ints, not bools, so they are forwarded unchanged and not
    /// narrowed to 0 or 1 like the flag parameters elsewhere in this class.
    /// </summary>
    internal static bool SetPivotFieldSort(NativeHandle handle, int sheet, int index, string field, int ascending, int byValueDataField)
    {
        var fieldZ = Utf8Z(field);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* fieldPtr = fieldZ) { byte ok; Check(calteto_set_pivot_field_sort(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldZ), ascending, byValueDataField, &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// EncodeStrings packs the visible array into one blob, which is sent with its byte length
    /// after the field pair.
    /// </summary>
    internal static bool SetPivotItemFilter(NativeHandle handle, int sheet, int index, string field, string[] visible)
    {
        var fieldZ = Utf8Z(field); var blob = EncodeStrings(visible);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // A null blob still reaches native code as a null pointer with length 0.
            unsafe { fixed (byte* fieldPtr = fieldZ) fixed (byte* blobPtr = blob) { byte ok; Check(calteto_set_pivot_item_filter(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldZ), blobPtr, (nuint)(blob?.Length ?? 0), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Three strings are converted, and field, op and value keep that order in the native call.
    /// </summary>
    internal static bool SetPivotLabelFilter(NativeHandle handle, int sheet, int index, string field, string op, string value)
    {
        var fieldZ = Utf8Z(field); var opZ = Utf8Z(op); var valueZ = Utf8Z(value);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* fieldPtr = fieldZ) fixed (byte* opPtr = opZ) fixed (byte* valuePtr = valueZ) { byte ok; Check(calteto_set_pivot_label_filter(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldZ), opPtr, Utf8Len(opZ), valuePtr, Utf8Len(valueZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// field and item are converted and pinned together for one call.
    /// </summary>
    internal static bool SetPivotPageFilter(NativeHandle handle, int sheet, int index, string field, string item)
    {
        var fieldZ = Utf8Z(field); var itemZ = Utf8Z(item);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* fieldPtr = fieldZ) fixed (byte* itemPtr = itemZ) { byte ok; Check(calteto_set_pivot_page_filter(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldZ), itemPtr, Utf8Len(itemZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// position is an int placed between index and the mode string; mode, baseField and baseItem
    /// each go as a pointer-length pair.
    /// </summary>
    internal static bool SetPivotShowDataAs(NativeHandle handle, int sheet, int index, int position, string mode, string baseField, string baseItem)
    {
        var modeZ = Utf8Z(mode); var baseFieldZ = Utf8Z(baseField); var baseItemZ = Utf8Z(baseItem);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* modePtr = modeZ) fixed (byte* baseFieldPtr = baseFieldZ) fixed (byte* baseItemPtr = baseItemZ) { byte ok; Check(calteto_set_pivot_show_data_as(handle.Value, sheet, index, position, modePtr, Utf8Len(modeZ), baseFieldPtr, Utf8Len(baseFieldZ), baseItemPtr, Utf8Len(baseItemZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Each of the five bools is narrowed to its own byte. For example, rowHeaders true with the
    /// other four false sends 1, 0, 0, 0, 0 after the name pair.
    /// </summary>
    internal static bool SetPivotStyle(NativeHandle handle, int sheet, int index, string name, bool rowHeaders, bool colHeaders, bool rowStripes, bool colStripes, bool lastColumn)
    {
        var nameZ = Utf8Z(name);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) { byte ok; Check(calteto_set_pivot_style(handle.Value, sheet, index, namePtr, Utf8Len(nameZ), rowHeaders ? (byte)1 : (byte)0, colHeaders ? (byte)1 : (byte)0, rowStripes ? (byte)1 : (byte)0, colStripes ? (byte)1 : (byte)0, lastColumn ? (byte)1 : (byte)0, &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// value is a double, byPercent and bottom become bytes 1 or 0, and dataField is passed as an
    /// int.
    /// </summary>
    internal static bool SetPivotTopNFilter(NativeHandle handle, int sheet, int index, string field, int dataField, double value, bool byPercent, bool bottom)
    {
        var fieldZ = Utf8Z(field);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* fieldPtr = fieldZ) { byte ok; Check(calteto_set_pivot_top_n_filter(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldZ), dataField, value, byPercent ? (byte)1 : (byte)0, bottom ? (byte)1 : (byte)0, &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// v1 and v2 are passed after the op pair as plain doubles.
    /// </summary>
    internal static bool SetPivotValueFilter(NativeHandle handle, int sheet, int index, string field, int dataField, string op, double v1, double v2)
    {
        var fieldZ = Utf8Z(field); var opZ = Utf8Z(op);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* fieldPtr = fieldZ) fixed (byte* opPtr = opZ) { byte ok; Check(calteto_set_pivot_value_filter(handle.Value, sheet, index, fieldPtr, Utf8Len(fieldZ), dataField, opPtr, Utf8Len(opZ), v1, v2, &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// area is a string, so the print area is sent as text and not as row and column numbers.
    /// </summary>
    internal static void SetPrintArea(NativeHandle handle, int sheet, string area)
    {
        var areaZ = Utf8Z(area);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* areaPtr = areaZ) { Check(calteto_set_print_area(handle.Value, sheet, areaPtr, Utf8Len(areaZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// on is narrowed to byte 1 or 0.
    /// </summary>
    internal static void SetPrintBlackAndWhite(NativeHandle handle, int sheet, bool on)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_black_and_white(handle.Value, sheet, on ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// horizontal and vertical are mapped independently. For example, true and false send 1 then 0.
    /// </summary>
    internal static void SetPrintCentered(NativeHandle handle, int sheet, bool horizontal, bool vertical)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_centered(handle.Value, sheet, horizontal ? (byte)1 : (byte)0, vertical ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// mode is an int forwarded without mapping, unlike the on/off print flags, which are narrowed
    /// from bool.
    /// </summary>
    internal static void SetPrintComments(NativeHandle handle, int sheet, int mode)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_comments(handle.Value, sheet, mode)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// on becomes byte 1 or 0.
    /// </summary>
    internal static void SetPrintDraft(NativeHandle handle, int sheet, bool on)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_draft(handle.Value, sheet, on ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// As in SetPrintComments, mode is an int passed through unchanged.
    /// </summary>
    internal static void SetPrintErrors(NativeHandle handle, int sheet, int mode)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_errors(handle.Value, sheet, mode)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// on becomes byte 1 or 0.
    /// </summary>
    internal static void SetPrintGridlines(NativeHandle handle, int sheet, bool on)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_gridlines(handle.Value, sheet, on ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// on becomes byte 1 or 0.
    /// </summary>
    internal static void SetPrintHeadings(NativeHandle handle, int sheet, bool on)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_headings(handle.Value, sheet, on ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// dpi is passed as an int.
    /// </summary>
    internal static void SetPrintResolution(NativeHandle handle, int sheet, int dpi)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_print_resolution(handle.Value, sheet, dpi)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// cols is a string, so the title columns are sent as text.
    /// </summary>
    internal static void SetPrintTitleColumns(NativeHandle handle, int sheet, string cols)
    {
        var colsZ = Utf8Z(cols);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* colsPtr = colsZ) { Check(calteto_set_print_title_columns(handle.Value, sheet, colsPtr, Utf8Len(colsZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// rows is a string, so the title rows are sent as text.
    /// </summary>
    internal static void SetPrintTitleRows(NativeHandle handle, int sheet, string rows)
    {
        var rowsZ = Utf8Z(rows);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* rowsPtr = rowsZ) { Check(calteto_set_print_title_rows(handle.Value, sheet, rowsPtr, Utf8Len(rowsZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Applies one styleId to a whole rectangle in a single call, using the four corner values as
    /// given.
    /// </summary>
    internal static void SetRangeStyle(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, int styleId)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_range_style(handle.Value, sheet, r1, c1, r2, c2, styleId)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// runsJson is sent as one JSON string for the cell at row and col.
    /// </summary>
    internal static void SetRichText(NativeHandle handle, int sheet, int row, int col, string runsJson)
    {
        var runsJsonZ = Utf8Z(runsJson);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* runsJsonPtr = runsJsonZ) { Check(calteto_set_rich_text(handle.Value, sheet, row, col, runsJsonPtr, Utf8Len(runsJsonZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// first and last bound the rows, and collapsed becomes 1 or 0.
    /// </summary>
    internal static void SetRowGroupCollapsed(NativeHandle handle, int sheet, int first, int last, bool collapsed)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_row_group_collapsed(handle.Value, sheet, first, last, collapsed ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// height is a double passed as given.
    /// </summary>
    internal static void SetRowHeight(NativeHandle handle, int sheet, int row, double height)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_row_height(handle.Value, sheet, row, height)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// hidden becomes 1 or 0.
    /// </summary>
    internal static void SetRowHidden(NativeHandle handle, int sheet, int row, bool hidden)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_row_hidden(handle.Value, sheet, row, hidden ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// styleId is passed as an int for the single row.
    /// </summary>
    internal static void SetRowStyle(NativeHandle handle, int sheet, int row, int styleId)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_row_style(handle.Value, sheet, row, styleId)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// level is forwarded unchanged for rows first through last.
    /// </summary>
    internal static void SetRowsOutlineLevel(NativeHandle handle, int sheet, int first, int last, int level)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_rows_outline_level(handle.Value, sheet, first, last, level)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// There are no strings or arrays here, so only ok needs an address; the unsafe block is still
    /// required to take &amp;ok.
    /// </summary>
    internal static bool SetScrollPosition(NativeHandle handle, int sheet, int row, int col)
    {
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // ok is read only after Check has returned.
            unsafe { byte ok; Check(calteto_set_scroll_position(handle.Value, sheet, row, col, &ok)); return ok != 0; }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// text is converted and pinned for the shape at index.
    /// </summary>
    internal static void SetShapeAltText(NativeHandle handle, int sheet, int index, string text)
    {
        var textZ = Utf8Z(text);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* textPtr = textZ) { Check(calteto_set_shape_alt_text(handle.Value, sheet, index, textPtr, Utf8Len(textZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// hex is sent as text, and no colour parsing happens here.
    /// </summary>
    internal static void SetShapeFillColor(NativeHandle handle, int sheet, int index, string hex)
    {
        var hexZ = Utf8Z(hex);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* hexPtr = hexZ) { Check(calteto_set_shape_fill_color(handle.Value, sheet, index, hexPtr, Utf8Len(hexZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// flipH and flipV become two bytes in that order.
    /// </summary>
    internal static void SetShapeFlip(NativeHandle handle, int sheet, int index, bool flipH, bool flipV)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_shape_flip(handle.Value, sheet, index, flipH ? (byte)1 : (byte)0, flipV ? (byte)1 : (byte)0)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// url is converted and pinned like the other strings.
    /// </summary>
    internal static void SetShapeHyperlink(NativeHandle handle, int sheet, int index, string url)
    {
        var urlZ = Utf8Z(url);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* urlPtr = urlZ) { Check(calteto_set_shape_hyperlink(handle.Value, sheet, index, urlPtr, Utf8Len(urlZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Same path as SetShapeFillColor, but for the line colour.
    /// </summary>
    internal static void SetShapeLineColor(NativeHandle handle, int sheet, int index, string hex)
    {
        var hexZ = Utf8Z(hex);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* hexPtr = hexZ) { Check(calteto_set_shape_line_color(handle.Value, sheet, index, hexPtr, Utf8Len(hexZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Unlike the other shape setters, this one returns the native ok flag as a bool.
    /// </summary>
    internal static bool SetShapeName(NativeHandle handle, int sheet, int index, string name)
    {
        var nameZ = Utf8Z(name);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* namePtr = nameZ) { byte ok; Check(calteto_set_shape_name(handle.Value, sheet, index, namePtr, Utf8Len(nameZ), &ok)); return ok != 0; } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// degrees is a double passed as given.
    /// </summary>
    internal static void SetShapeRotation(NativeHandle handle, int sheet, int index, double degrees)
    {
        bool added = false;
        try { handle.DangerousAddRef(ref added); Check(calteto_set_shape_rotation(handle.Value, sheet, index, degrees)); }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// xml is sent as text and is not parsed here.
    /// </summary>
    internal static void SetShapeStyleXml(NativeHandle handle, int sheet, int index, string xml)
    {
        var xmlZ = Utf8Z(xml);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* xmlPtr = xmlZ) { Check(calteto_set_shape_style_xml(handle.Value, sheet, index, xmlPtr, Utf8Len(xmlZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// text is converted and pinned for the shape at index.
    /// </summary>
    internal static void SetShapeText(NativeHandle handle, int sheet, int index, string text)
    {
        var textZ = Utf8Z(text);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            unsafe { fixed (byte* textPtr = textZ) { Check(calteto_set_shape_text(handle.Value, sheet, index, textPtr, Utf8Len(textZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
    /// <summary>
    /// Like SetHeaderFooterPicture but without a size or result: the data bytes and format text are
    /// pinned together.
    /// </summary>
    internal static void SetSheetBackground(NativeHandle handle, int sheet, byte[] data, string format)
    {
        var formatZ = Utf8Z(format);
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            // A null data array goes across as a null pointer with length 0.
            unsafe { fixed (byte* dataPtr = data) fixed (byte* formatPtr = formatZ) { Check(calteto_set_sheet_background(handle.Value, sheet, dataPtr, (nuint)(data?.Length ?? 0), formatPtr, Utf8Len(formatZ))); } }
        }
        finally { if (added) handle.DangerousRelease(); }
    }
}
