/*
 * Wraps native calteto_* entry points that all work against one NativeHandle. Each method takes a
 * reference on the handle with DangerousAddRef, makes exactly one native call with handle.Value,
 * passes the returned status to Check, and in a finally block releases the reference only if it
 * was taken. Inputs are marshalled as follows: strings go in as Utf8Z byte arrays pinned with
 * fixed and paired with their Utf8Len, booleans go in as 1 or 0 bytes, and int arrays go in as a
 * pointer plus count. Outputs come back through pointers to locals. Single bytes become bool by
 * comparison with zero, ints and doubles are returned as is, and CaltetoBuf results are turned
 * into managed values by the Take helpers after the reference is dropped. None of these methods
 * stores anything between calls.
 */
namespace Calteto.Sheets.Internal;

internal static partial class CaltetoNative {
    /// <summary>
    /// Reads the block given by r1, c1, r2, c2 on sheet, and sets the pattern every method below
    /// repeats. It takes a reference on handle, makes one native call with pointers to its outputs,
    /// hands the status to Check, releases the reference in finally, and only then converts the
    /// output.
    /// </summary>
    internal static unsafe string[] RangeArrayFormulaRefs(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        // outBuf is never assigned in managed code. Unsafe code may take the address of an
        // unassigned local, and the native call fills it through &outBuf before TakeStrings reads
        // it.
        CaltetoBuf outBuf;
        // lockTaken stays false unless DangerousAddRef actually raises the reference count. That
        // way finally never releases a reference it did not take, for example when AddRef throws
        // because the handle is already closed.
        bool lockTaken = false;
        try {
            // While this reference is held the SafeHandle cannot run its release logic.
            // handle.Value therefore stays usable for the whole native call, even if another
            // thread disposes the handle meanwhile.
            handle.DangerousAddRef(ref lockTaken);
            // If Check throws for this status, the finally block still releases the reference and
            // the TakeStrings line is never reached, so a buffer from a rejected call is not read.
            Check(calteto_range_array_formula_refs(handle.Value, sheet, r1, c1, r2, c2, &outBuf));
        } finally {
            // Runs on both the normal and the exceptional path, so each successful DangerousAddRef
            // is matched by exactly one DangerousRelease.
            if (lockTaken) handle.DangerousRelease();
        }
        // Conversion happens after the reference is dropped. TakeStrings receives only outBuf, not
        // the handle.
        return TakeStrings(outBuf);
    }

    /// <summary>
    /// Same shape as RangeArrayFormulaRefs with the same rectangle arguments. Only the native entry
    /// point and the converter differ: here TakeBytes returns the buffer as raw bytes.
    /// </summary>
    internal static unsafe byte[] RangeContentFlags(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_range_content_flags(handle.Value, sheet, r1, c1, r2, c2, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeBytes(outBuf);
    }

    /// <summary>
    /// Identical to RangeArrayFormulaRefs except for the native entry point, so the result is again
    /// a string array built by TakeStrings.
    /// </summary>
    internal static unsafe string[] RangeFormulas(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_range_formulas(handle.Value, sheet, r1, c1, r2, c2, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeStrings(outBuf);
    }

    /// <summary>
    /// The block comes back as doubles through TakeDoubles. As in the other range reads, r1, c1,
    /// r2, c2 are passed through without any managed validation.
    /// </summary>
    internal static unsafe double[] RangeNumbers(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_range_numbers(handle.Value, sheet, r1, c1, r2, c2, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeDoubles(outBuf);
    }

    /// <summary>
    /// Styles come back as ints through TakeInts. Nothing here checks the rectangle, so an error
    /// the native side reports reaches the caller only through Check.
    /// </summary>
    internal static unsafe int[] RangeStyles(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_range_styles(handle.Value, sheet, r1, c1, r2, c2, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(outBuf);
    }

    /// <summary>
    /// Unlike the other range reads, the buffer goes to TakeValues and comes back as a ValueBlock
    /// rather than a plain array.
    /// </summary>
    internal static unsafe ValueBlock RangeValues(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_range_values(handle.Value, sheet, r1, c1, r2, c2, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeValues(outBuf);
    }

    /// <summary>
    /// No pointer is passed, so the method is not marked unsafe and the native status is its only
    /// result.
    /// </summary>
    internal static void Recalculate(NativeHandle handle) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_recalculate(handle.Value));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Same as Recalculate except that it calls calteto_recalculate_all.
    /// </summary>
    internal static void RecalculateAll(NativeHandle handle) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_recalculate_all(handle.Value));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Returns the flag the native call writes into outObj; the chart is chosen by sheet and index.
    /// </summary>
    internal static unsafe bool RemoveChart(NativeHandle handle, int sheet, int index) {
        // The native flag is a single byte rather than a .NET bool, so the pointer passed below is
        // to one byte.
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_chart(handle.Value, sheet, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        // Any nonzero byte counts as true, not just 1, so the result does not depend on which
        // nonzero value the native side writes.
        return outObj != 0;
    }

    internal static unsafe bool RemoveChartSheet(NativeHandle handle, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_chart_sheet(handle.Value, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Unlike RemoveChart there is no output flag; the caller hears of a failure only through
    /// Check.
    /// </summary>
    internal static void RemoveComment(NativeHandle handle, int sheet, int row, int col) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_comment(handle.Value, sheet, row, col));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Conditional formats are addressed by sheet and index, and the byte result maps to bool as in
    /// RemoveChart.
    /// </summary>
    internal static unsafe bool RemoveConditionalFormat(NativeHandle handle, int sheet, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_conditional_format(handle.Value, sheet, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// The name is encoded with Utf8Z before the try. An exception during encoding therefore
    /// happens before any reference is taken, and there is nothing to release.
    /// </summary>
    internal static unsafe bool RemoveCustomProperty(NativeHandle handle, string name) {
        byte[] h_name = Utf8Z(name);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            // fixed pins h_name so the garbage collector cannot move the array while native code
            // reads it. The pointer is valid only inside this block, which is why the call sits
            // inside it.
            fixed (byte* p_name = h_name) {
                // The byte count from Utf8Len travels with the pointer as a separate argument.
                Check(calteto_remove_custom_property(handle.Value, p_name, Utf8Len(h_name), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Returns the count the native call writes into removed; keyColumns and hasHeader are the only
    /// inputs beyond the rectangle.
    /// </summary>
    internal static unsafe int RemoveDuplicates(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, int[] keyColumns, bool hasHeader) {
        int removed;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            // When keyColumns is null or empty, fixed yields a null pointer by C# rules and the
            // length below becomes 0. For keyColumns {0, 2} the native side gets a pointer to 0
            // and the length 2.
            fixed (int* p_keyColumns = keyColumns) {
                // The element count, not a byte count, is passed as UIntPtr, and hasHeader is sent
                // as a byte of 1 or 0.
                Check(calteto_remove_duplicates(handle.Value, sheet, r1, c1, r2, c2, p_keyColumns, (UIntPtr)(keyColumns?.Length ?? 0), hasHeader ? (byte)1 : (byte)0, &removed));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        // removed is read only after Check has returned, so its value always comes from a call
        // Check accepted.
        return removed;
    }

    /// <summary>
    /// External links are addressed by index alone, with no sheet argument, unlike charts and
    /// shapes.
    /// </summary>
    internal static unsafe bool RemoveExternalLink(NativeHandle handle, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_external_link(handle.Value, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Same addressing as RemovePicture and RemoveShape: sheet plus index, with the byte flag
    /// mapped to bool.
    /// </summary>
    internal static unsafe bool RemoveFormControl(NativeHandle handle, int sheet, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_form_control(handle.Value, sheet, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// section goes through Utf8Z and Utf8Len like the names elsewhere; nothing here limits which
    /// values it may take.
    /// </summary>
    internal static unsafe bool RemoveHeaderFooterPicture(NativeHandle handle, int sheet, string section) {
        byte[] h_section = Utf8Z(section);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_section = h_section) {
                Check(calteto_remove_header_footer_picture(handle.Value, sheet, p_section, Utf8Len(h_section), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// No output flag, like RemoveComment; any problem is reported only through Check.
    /// </summary>
    internal static void RemoveHyperlink(NativeHandle handle, int sheet, int row, int col) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_hyperlink(handle.Value, sheet, row, col));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Names are removed by name alone, without a sheet argument, and the byte result becomes the
    /// returned bool.
    /// </summary>
    internal static unsafe bool RemoveName(NativeHandle handle, string name) {
        byte[] h_name = Utf8Z(name);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_name = h_name) {
                Check(calteto_remove_name(handle.Value, p_name, Utf8Len(h_name), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Same encoding and pinning as RemoveName, but calls calteto_remove_named_style.
    /// </summary>
    internal static unsafe bool RemoveNamedStyle(NativeHandle handle, string name) {
        byte[] h_name = Utf8Z(name);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_name = h_name) {
                Check(calteto_remove_named_style(handle.Value, p_name, Utf8Len(h_name), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Addressed by index only, with no sheet argument, as in RemoveExternalLink.
    /// </summary>
    internal static unsafe bool RemoveOle(NativeHandle handle, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_ole(handle.Value, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Pictures are addressed by sheet and index, and the result maps as in RemoveChart.
    /// </summary>
    internal static unsafe bool RemovePicture(NativeHandle handle, int sheet, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_picture(handle.Value, sheet, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Protected ranges are looked up by name within a sheet, so both sheet and the encoded name go
    /// to the native call.
    /// </summary>
    internal static unsafe bool RemoveProtectedRange(NativeHandle handle, int sheet, string name) {
        byte[] h_name = Utf8Z(name);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_name = h_name) {
                Check(calteto_remove_protected_range(handle.Value, sheet, p_name, Utf8Len(h_name), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Shapes use the same sheet-plus-index addressing as pictures and charts.
    /// </summary>
    internal static unsafe bool RemoveShape(NativeHandle handle, int sheet, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_shape(handle.Value, sheet, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Tables are removed by name within a sheet; ResizeTable encodes the name the same way.
    /// </summary>
    internal static unsafe bool RemoveTable(NativeHandle handle, int sheet, string name) {
        byte[] h_name = Utf8Z(name);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_name = h_name) {
                Check(calteto_remove_table(handle.Value, sheet, p_name, Utf8Len(h_name), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// The threaded comment is picked by its id string rather than by row and col as in
    /// RemoveComment.
    /// </summary>
    internal static unsafe bool RemoveThreadedComment(NativeHandle handle, int sheet, string id) {
        byte[] h_id = Utf8Z(id);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_id = h_id) {
                Check(calteto_remove_threaded_comment(handle.Value, sheet, p_id, Utf8Len(h_id), &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Validations are addressed by sheet and index, with the byte flag mapped to bool.
    /// </summary>
    internal static unsafe bool RemoveValidation(NativeHandle handle, int sheet, int index) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_remove_validation(handle.Value, sheet, index, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Returns nothing. newName is encoded before the reference is taken and pinned only for the
    /// call.
    /// </summary>
    internal static unsafe void RenameSheet(NativeHandle handle, int index, string newName) {
        byte[] h_newName = Utf8Z(newName);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_newName = h_newName) {
                Check(calteto_rename_sheet(handle.Value, index, p_newName, Utf8Len(h_newName)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// width and height pass through unchanged, and the output comes back as raw bytes from
    /// TakeBytes.
    /// </summary>
    internal static unsafe byte[] RenderChartToPng(NativeHandle handle, int sheet, int chartIndex, int width, int height) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_render_chart_to_png(handle.Value, sheet, chartIndex, width, height, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeBytes(outBuf);
    }

    /// <summary>
    /// Same inputs as RenderChartToPng, but the buffer is converted with TakeString and returned as
    /// one string.
    /// </summary>
    internal static unsafe string RenderChartToSvg(NativeHandle handle, int sheet, int chartIndex, int width, int height) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_render_chart_to_svg(handle.Value, sheet, chartIndex, width, height, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(outBuf);
    }

    /// <summary>
    /// Takes a path and returns nothing, whereas RenderPdfOptions takes no path and returns bytes
    /// from TakeBytes.
    /// </summary>
    internal static unsafe void RenderPdf(NativeHandle handle, string path) {
        byte[] h_path = Utf8Z(path);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_path = h_path) {
                Check(calteto_render_pdf(handle.Value, p_path, Utf8Len(h_path)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// optionsJson is passed as encoded text; nothing here parses or checks it.
    /// </summary>
    internal static unsafe byte[] RenderPdfOptions(NativeHandle handle, string optionsJson) {
        byte[] h_optionsJson = Utf8Z(optionsJson);
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_optionsJson = h_optionsJson) {
                Check(calteto_render_pdf_options(handle.Value, p_optionsJson, Utf8Len(h_optionsJson), &outBuf));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeBytes(outBuf);
    }

    /// <summary>
    /// format and optionsJson are both encoded before the try, and the result is raw bytes from
    /// TakeBytes.
    /// </summary>
    internal static unsafe byte[] RenderSheetImage(NativeHandle handle, int sheet, string format, string optionsJson) {
        byte[] h_format = Utf8Z(format);
        byte[] h_optionsJson = Utf8Z(optionsJson);
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            // The two fixed blocks nest so both arrays stay pinned for the single native call; the
            // nesting order does not change the arguments.
            fixed (byte* p_format = h_format) {
                fixed (byte* p_optionsJson = h_optionsJson) {
                    Check(calteto_render_sheet_image(handle.Value, sheet, p_format, Utf8Len(h_format), p_optionsJson, Utf8Len(h_optionsJson), &outBuf));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeBytes(outBuf);
    }

    /// <summary>
    /// Returns the count written into replaced. The four flags go as separate bytes in the order
    /// caseSensitive, matchEntire, wildcard, regex.
    /// </summary>
    internal static unsafe int ReplaceAll(NativeHandle handle, int sheet, string find, string replace, bool caseSensitive, bool matchEntire, bool wildcard, bool regex) {
        byte[] h_find = Utf8Z(find);
        byte[] h_replace = Utf8Z(replace);
        int replaced;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_find = h_find) {
                fixed (byte* p_replace = h_replace) {
                    // For caseSensitive = true, matchEntire = false, wildcard = false, regex =
                    // true, the native call receives 1, 0, 0, 1 after the two string pointer and
                    // length pairs.
                    Check(calteto_replace_all(handle.Value, sheet, p_find, Utf8Len(h_find), p_replace, Utf8Len(h_replace), caseSensitive ? (byte)1 : (byte)0, matchEntire ? (byte)1 : (byte)0, wildcard ? (byte)1 : (byte)0, regex ? (byte)1 : (byte)0, &replaced));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return replaced;
    }

    /// <summary>
    /// Unlike ReplaceAll there is no regex flag, and formatJson is a third pinned string sent after
    /// the three flags.
    /// </summary>
    internal static unsafe int ReplaceAllFormatted(NativeHandle handle, int sheet, string find, string replace, bool caseSensitive, bool matchEntire, bool wildcard, string formatJson) {
        byte[] h_find = Utf8Z(find);
        byte[] h_replace = Utf8Z(replace);
        byte[] h_formatJson = Utf8Z(formatJson);
        int replaced;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_find = h_find) {
                fixed (byte* p_replace = h_replace) {
                    // Three nested fixed blocks keep find, replace and formatJson pinned together
                    // for the one call.
                    fixed (byte* p_formatJson = h_formatJson) {
                        Check(calteto_replace_all_formatted(handle.Value, sheet, p_find, Utf8Len(h_find), p_replace, Utf8Len(h_replace), caseSensitive ? (byte)1 : (byte)0, matchEntire ? (byte)1 : (byte)0, wildcard ? (byte)1 : (byte)0, p_formatJson, Utf8Len(h_formatJson), &replaced));
                    }
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return replaced;
    }

    /// <summary>
    /// Takes the table name plus a new rectangle r1, c1, r2, c2; the byte result becomes the
    /// returned bool.
    /// </summary>
    internal static unsafe bool ResizeTable(NativeHandle handle, int sheet, string name, int r1, int c1, int r2, int c2) {
        byte[] h_name = Utf8Z(name);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_name = h_name) {
                Check(calteto_resize_table(handle.Value, sheet, p_name, Utf8Len(h_name), r1, c1, r2, c2, &outObj));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Returns the string TakeString builds from the buffer for styleId. No string input is needed,
    /// so nothing is pinned.
    /// </summary>
    internal static unsafe string ResolveStyle(NativeHandle handle, int styleId) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_resolve_style(handle.Value, styleId, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(outBuf);
    }

    /// <summary>
    /// The double is written straight into outObj and returned unchanged, with no buffer
    /// conversion.
    /// </summary>
    internal static unsafe double RowHeight(NativeHandle handle, int sheet, int row) {
        double outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_row_height(handle.Value, sheet, row, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj;
    }

    /// <summary>
    /// Same direct int output as RowStyleId.
    /// </summary>
    internal static unsafe int RowOutlineLevel(NativeHandle handle, int sheet, int row) {
        int outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_row_outline_level(handle.Value, sheet, row, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj;
    }

    /// <summary>
    /// Unlike RowHeight, the result comes back in a CaltetoBuf and is converted by TakeInts.
    /// </summary>
    internal static unsafe int[] RowPageBreaks(NativeHandle handle, int sheet) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_row_page_breaks(handle.Value, sheet, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(outBuf);
    }

    internal static unsafe int RowStyleId(NativeHandle handle, int sheet, int row) {
        int outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_row_style_id(handle.Value, sheet, row, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj;
    }

    /// <summary>
    /// Saves to path with no output. Only the path bytes are pinned.
    /// </summary>
    internal static unsafe void Save(NativeHandle handle, string path) {
        byte[] h_path = Utf8Z(path);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_path = h_path) {
                Check(calteto_save(handle.Value, p_path, Utf8Len(h_path)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// format is sent as encoded text, and the output comes back as raw bytes through TakeBytes
    /// instead of going to a path.
    /// </summary>
    internal static unsafe byte[] SaveBytes(NativeHandle handle, string format) {
        byte[] h_format = Utf8Z(format);
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_format = h_format) {
                Check(calteto_save_bytes(handle.Value, p_format, Utf8Len(h_format), &outBuf));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeBytes(outBuf);
    }

    /// <summary>
    /// delimiter is an int passed unchanged, and raw and bom follow it as 1 or 0 bytes in that
    /// order.
    /// </summary>
    internal static unsafe void SaveCsv(NativeHandle handle, string path, int sheet, int delimiter, bool raw, bool bom) {
        byte[] h_path = Utf8Z(path);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_path = h_path) {
                Check(calteto_save_csv(handle.Value, p_path, Utf8Len(h_path), sheet, delimiter, raw ? (byte)1 : (byte)0, bom ? (byte)1 : (byte)0));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// path and password are both encoded before the try and pinned together for the call.
    /// </summary>
    internal static unsafe void SaveEncrypted(NativeHandle handle, string path, string password) {
        byte[] h_path = Utf8Z(path);
        byte[] h_password = Utf8Z(password);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_path = h_path) {
                fixed (byte* p_password = h_password) {
                    Check(calteto_save_encrypted(handle.Value, p_path, Utf8Len(h_path), p_password, Utf8Len(h_password)));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// singleFile is sent as a 1 or 0 byte after the path.
    /// </summary>
    internal static unsafe void SaveHtml(NativeHandle handle, string path, bool singleFile) {
        byte[] h_path = Utf8Z(path);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_path = h_path) {
                Check(calteto_save_html(handle.Value, p_path, Utf8Len(h_path), singleFile ? (byte)1 : (byte)0));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// formulaPolicy is passed as a plain int with no mapping here, and the two skip flags follow
    /// as bytes.
    /// </summary>
    internal static unsafe void SaveWithOptions(NativeHandle handle, string path, int formulaPolicy, bool skipComments, bool skipHyperlinks) {
        byte[] h_path = Utf8Z(path);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_path = h_path) {
                Check(calteto_save_with_options(handle.Value, p_path, Utf8Len(h_path), formulaPolicy, skipComments ? (byte)1 : (byte)0, skipHyperlinks ? (byte)1 : (byte)0));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The count is written directly into outObj; ScenarioName takes an index alongside the same
    /// sheet.
    /// </summary>
    internal static unsafe int ScenarioCount(NativeHandle handle, int sheet) {
        int outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_scenario_count(handle.Value, sheet, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj;
    }

    /// <summary>
    /// The name is returned as a string built by TakeString.
    /// </summary>
    internal static unsafe string ScenarioName(NativeHandle handle, int sheet, int index) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_scenario_name(handle.Value, sheet, index, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(outBuf);
    }

    /// <summary>
    /// The position comes back as an int array from TakeInts; its length is whatever the buffer
    /// holds.
    /// </summary>
    internal static unsafe int[] ScrollPosition(NativeHandle handle, int sheet) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_scroll_position(handle.Value, sheet, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeInts(outBuf);
    }

    /// <summary>
    /// Returns one string from TakeString.
    /// </summary>
    internal static unsafe string SelectionSqref(NativeHandle handle, int sheet) {
        CaltetoBuf outBuf;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_selection_sqref(handle.Value, sheet, &outBuf));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return TakeString(outBuf);
    }

    /// <summary>
    /// cell and sqref are two separately encoded strings, pinned together for the call.
    /// </summary>
    internal static unsafe void SetActiveCell(NativeHandle handle, int sheet, string cell, string sqref) {
        byte[] h_cell = Utf8Z(cell);
        byte[] h_sqref = Utf8Z(sqref);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_cell = h_cell) {
                fixed (byte* p_sqref = h_sqref) {
                    Check(calteto_set_active_cell(handle.Value, sheet, p_cell, Utf8Len(h_cell), p_sqref, Utf8Len(h_sqref)));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Only an index is passed, and there is no output.
    /// </summary>
    internal static void SetActiveSheet(NativeHandle handle, int index) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_active_sheet(handle.Value, index));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// The formula string is pinned while the rectangle goes through as plain ints.
    /// </summary>
    internal static unsafe void SetArrayFormula(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2, string formula) {
        byte[] h_formula = Utf8Z(formula);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_formula = h_formula) {
                Check(calteto_set_array_formula(handle.Value, sheet, r1, c1, r2, c2, p_formula, Utf8Len(h_formula)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// All arguments are ints, so no pinning is needed and the method is not unsafe.
    /// </summary>
    internal static void SetAutoFilter(NativeHandle handle, int sheet, int r1, int c1, int r2, int c2) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_auto_filter(handle.Value, sheet, r1, c1, r2, c2));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// width here is an int, unlike the double taken by SetColWidth.
    /// </summary>
    internal static void SetBaseColWidth(NativeHandle handle, int sheet, int width) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_base_col_width(handle.Value, sheet, width));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// mode is passed as a plain int; nothing here maps or checks it.
    /// </summary>
    internal static void SetCalcMode(NativeHandle handle, int mode) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_calc_mode(handle.Value, mode));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// first and last give a column span, and collapsed is sent as a 1 or 0 byte.
    /// </summary>
    internal static void SetColGroupCollapsed(NativeHandle handle, int sheet, int first, int last, bool collapsed) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_col_group_collapsed(handle.Value, sheet, first, last, collapsed ? (byte)1 : (byte)0));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// hidden becomes a 1 or 0 byte.
    /// </summary>
    internal static void SetColHidden(NativeHandle handle, int sheet, int col, bool hidden) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_col_hidden(handle.Value, sheet, col, hidden ? (byte)1 : (byte)0));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    internal static void SetColStyle(NativeHandle handle, int sheet, int col, int styleId) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_col_style(handle.Value, sheet, col, styleId));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// width is passed as a double without conversion.
    /// </summary>
    internal static void SetColWidth(NativeHandle handle, int sheet, int col, double width) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_col_width(handle.Value, sheet, col, width));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// level applies to the span first through last and is passed unchanged.
    /// </summary>
    internal static void SetColsOutlineLevel(NativeHandle handle, int sheet, int first, int last, int level) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_cols_outline_level(handle.Value, sheet, first, last, level));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// cellColor becomes a byte, and hex is encoded and pinned; its format is not checked here.
    /// </summary>
    internal static unsafe void SetColumnColorFilter(NativeHandle handle, int sheet, int colIndex, bool cellColor, string hex) {
        byte[] h_hex = Utf8Z(hex);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_hex = h_hex) {
                Check(calteto_set_column_color_filter(handle.Value, sheet, colIndex, cellColor ? (byte)1 : (byte)0, p_hex, Utf8Len(h_hex)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// op1 is sent with val1 and op2 with val2, in that order, and andJoin becomes the final byte.
    /// </summary>
    internal static unsafe void SetColumnCustomFilter(NativeHandle handle, int sheet, int colIndex, int op1, string val1, int op2, string val2, bool andJoin) {
        byte[] h_val1 = Utf8Z(val1);
        byte[] h_val2 = Utf8Z(val2);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_val1 = h_val1) {
                fixed (byte* p_val2 = h_val2) {
                    Check(calteto_set_column_custom_filter(handle.Value, sheet, colIndex, op1, p_val1, Utf8Len(h_val1), op2, p_val2, Utf8Len(h_val2), andJoin ? (byte)1 : (byte)0));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// blank becomes a byte, and itemsJson is sent as encoded text.
    /// </summary>
    internal static unsafe void SetColumnDateFilter(NativeHandle handle, int sheet, int colIndex, bool blank, string itemsJson) {
        byte[] h_itemsJson = Utf8Z(itemsJson);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_itemsJson = h_itemsJson) {
                Check(calteto_set_column_date_filter(handle.Value, sheet, colIndex, blank ? (byte)1 : (byte)0, p_itemsJson, Utf8Len(h_itemsJson)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// type is sent as encoded text with its length.
    /// </summary>
    internal static unsafe void SetColumnDynamicFilter(NativeHandle handle, int sheet, int colIndex, string type) {
        byte[] h_type = Utf8Z(type);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_type = h_type) {
                Check(calteto_set_column_dynamic_filter(handle.Value, sheet, colIndex, p_type, Utf8Len(h_type)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// EncodeStrings packs the values into one byte array, so the length sent below is the encoded
    /// byte count, not the number of strings.
    /// </summary>
    internal static unsafe void SetColumnFilterValues(NativeHandle handle, int sheet, int colIndex, string[] values) {
        byte[] encValues = EncodeStrings(values);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_values = encValues) {
                // If encValues is null or empty, fixed gives a null pointer, and a null array also
                // gives length 0.
                Check(calteto_set_column_filter_values(handle.Value, sheet, colIndex, p_values, (UIntPtr)(encValues?.Length ?? 0)));
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// percent and bottom become bytes on either side of value, which is passed as a double.
    /// </summary>
    internal static void SetColumnTop10Filter(NativeHandle handle, int sheet, int colIndex, bool percent, double value, bool bottom) {
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_column_top10_filter(handle.Value, sheet, colIndex, percent ? (byte)1 : (byte)0, value, bottom ? (byte)1 : (byte)0));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// author and text are both encoded and pinned. Unlike SetCommentRich, there is no output flag.
    /// </summary>
    internal static unsafe void SetComment(NativeHandle handle, int sheet, int row, int col, string author, string text) {
        byte[] h_author = Utf8Z(author);
        byte[] h_text = Utf8Z(text);
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_author = h_author) {
                fixed (byte* p_text = h_text) {
                    Check(calteto_set_comment(handle.Value, sheet, row, col, p_author, Utf8Len(h_author), p_text, Utf8Len(h_text)));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
    }

    /// <summary>
    /// widthPt and heightPt go through as doubles and visible as a byte, and the native flag comes
    /// back as bool.
    /// </summary>
    internal static unsafe bool SetCommentLayout(NativeHandle handle, int sheet, int row, int col, double widthPt, double heightPt, bool visible) {
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            Check(calteto_set_comment_layout(handle.Value, sheet, row, col, widthPt, heightPt, visible ? (byte)1 : (byte)0, &outObj));
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        return outObj != 0;
    }

    /// <summary>
    /// Same shape as SetComment, but the text is runsJson and the call reports a byte flag that
    /// becomes the returned bool.
    /// </summary>
    internal static unsafe bool SetCommentRich(NativeHandle handle, int sheet, int row, int col, string author, string runsJson) {
        byte[] h_author = Utf8Z(author);
        byte[] h_runsJson = Utf8Z(runsJson);
        byte outObj;
        bool lockTaken = false;
        try {
            handle.DangerousAddRef(ref lockTaken);
            fixed (byte* p_author = h_author) {
                fixed (byte* p_runsJson = h_runsJson) {
                    Check(calteto_set_comment_rich(handle.Value, sheet, row, col, p_author, Utf8Len(h_author), p_runsJson, Utf8Len(h_runsJson), &outObj));
                }
            }
        } finally {
            if (lockTaken) handle.DangerousRelease();
        }
        // As elsewhere, only zero maps to false.
        return outObj != 0;
    }
}
