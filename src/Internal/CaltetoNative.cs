// CaltetoNative.cs — the internal P/Invoke surface over the native calteto library.
//
// A pointer handed to native code MUST be rooted — pinned — from the instant it
// is taken until after the native call returns. The GC is free to MOVE a managed
// object at any collection, and the GC runs at any safepoint. An unpinned pointer
// to a moving buffer is a use-after-move: native code reads garbage or scribbles
// over an object the runtime reused.
//
// The rules this file enforces:
//   1. Every pointer crossing this boundary is rooted with fixed()/GCHandle for
//      exactly the duration of the native call. No pointer outlives its call.
//   2. No native pointer is ever interpreted as a stable handle. The only thing
//      that survives a call is a managed copy.
//   3. calteto_buf_free is the ONLY thing that retires a native result buffer.
//   4. Status results travel as plain int VALUES, never as an enum. The native
//      side's numeric width is never the contract — only the values are.
//
// Every native method is declared [DllImport("calteto")]. The resolver installed in
// CaltetoNative.Marshalling.cs loads the file CALTETO_NATIVE_PATH names, if set, and otherwise
// leaves the runtime's ordinary P/Invoke lookup to find the library.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Calteto.Sheets.Internal;

/// <summary>
/// Raw bindings to the native calteto library; nothing in this type is part of
/// the supported public API.
/// </summary>
internal static partial class CaltetoNative
{
    // ------------------------------------------------------------------
    // Link
    // ------------------------------------------------------------------

    /// <summary>The native library name.</summary>
    private const string Lib = "calteto";

    /// <summary>The environment variable that, when set, names the native library file
    /// to load instead of probing for it.</summary>
    internal const string NativePathVariable = "CALTETO_NATIVE_PATH";

    /// <summary>The runtime configuration switch that controls license
    /// enforcement.</summary>
    internal const string EnforceSwitch = "Calteto.License.Enforce";

    // Native status codes. The ABI defines these as 0/1/2/3; they are numeric
    // VALUES carried as DATA.
    private const int StatusOk = 0;
    /// <summary>
    /// StatusIo and its neighbours are const, so each use is compiled in as the literal number. If
    /// the native numbering ever changed, this assembly would have to be rebuilt; shipping a new
    /// native library alone would not update these values.
    /// </summary>
    private const int StatusIo = 1;
    /// <summary>
    /// Each of these four names covers exactly one value. A status int outside 0 to 3 matches none
    /// of them, so any switch over these constants needs a default branch to handle it.
    /// </summary>
    private const int StatusFormula = 2;
    private const int StatusApi = 3;

    /// <summary>
    /// This is a private, dedicated lock object. No code outside this class can lock on it, so
    /// nothing unrelated can hold it and stall Load.
    /// </summary>
    private static readonly object LoadLock = new();
    /// <summary>
    /// Only Load sets this flag and only Load reads it, always inside LoadLock. The lock's acquire
    /// and release make it visible across threads without volatile. It starts false, so the first
    /// Load does the full check.
    /// </summary>
    private static bool _loaded;

    /// <summary>Loads the native library once: checks that it speaks this ABI and registers
    /// the licence enforcement query.</summary>
    /// <exception cref="CaltetoException">The library answers another ABI version.</exception>
    public static unsafe void Load()
    {
        // The lock is held across both the version check and the registration. If two threads call
        // Load at once, only one runs the native calls. The other waits, then sees _loaded true
        // and returns.
        lock (LoadLock)
        {
            // This is idempotent: only the first call talks to the library.
            if (_loaded)
            {
                // An early return skips both native calls. A repeated Load therefore costs one
                // lock and one field read.
                return;
            }
            // The version is read before any callback is handed over. A library that answers
            // another ABI therefore never receives the enforce query pointer.
            ulong abi = calteto_abi_version();
            // This is an exact equality test against SpecHash, with no compatible range. Any other
            // value, higher or lower, is rejected.
            if (abi != SpecHash)
            {
                // The throw happens inside the lock, which releases its monitor on the way out.
                // _loaded stays false, so every later Load asks the library again and throws again
                // for the same library.
                throw new CaltetoException($"the native calteto library speaks ABI {abi}, not {SpecHash}");
            }
            // &EnforceQuery takes a static method's address. C# allows that for an unmanaged
            // function pointer only when the method carries UnmanagedCallersOnly. Such a pointer
            // does not move, so it needs no pinning and stays valid after this call returns. The
            // registration status goes through Check before the flag below is set.
            Check(calteto_set_enforce_query(&EnforceQuery));
            // The flag is set last, after the version matched and Check returned. A throw from
            // either earlier step leaves it false, and the next Load starts over from the version
            // check.
            _loaded = true;
        }
    }

    // ------------------------------------------------------------------
    // Canonical materialize-all UDF ABI
    // ------------------------------------------------------------------

    internal const ulong SpecHash = 14909047774866787416UL;
    /// <summary>
    /// These are values for the kind argument of calteto_udf_register_name.
    /// </summary>
    internal const int UdfKindNumeric = 1;
    /// <summary>
    /// The native kind parameter is a plain int. Only these constants keep callers to the two named
    /// values; any other int also compiles.
    /// </summary>
    internal const int UdfKindTyped = 2;

    /// <summary>
    /// UdfOk, UdfNotFound and UdfFailed reuse 0, 1 and 2, the same numbers as StatusOk, StatusIo
    /// and StatusFormula. All of them are int, so the compiler will not notice a UDF value compared
    /// against a status constant, or the reverse.
    /// </summary>
    private const int UdfOk = 0;
    /// <summary>
    /// Keep the UDF outcome set and the status set apart by name at every comparison, because their
    /// equal numbers make a mix-up silent.
    /// </summary>
    private const int UdfNotFound = 1;
    private const int UdfFailed = 2;

    // ------------------------------------------------------------------
    // Raw native binding surface
    //
    // Each line below is 1:1 with an `calteto_*` symbol in the native façade.
    // ------------------------------------------------------------------

    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern ulong calteto_abi_version();
    /// <summary>
    /// Like every import below, ExactSpelling stops the runtime on Windows from also trying A- or
    /// W-suffixed names, so the C# method name must match the exported symbol exactly. Cdecl must
    /// agree with the native definition, which matters on 32-bit x86, where calling conventions
    /// differ. Every parameter is blittable and crosses unmarshalled, so a pointer reaches native
    /// code as a raw address. That is why rule 1 pinning is required. This entry takes no handle,
    /// so it is not tied to any workbook. Its CaltetoBuf is retired with calteto_buf_free like
    /// any other result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_last_error_message(CaltetoBuf* result);
    /// <summary>
    /// The buffer is passed by value, as a copy of the struct a result call filled. Only hand it a
    /// CaltetoBuf that a native call wrote, and only once. After this call, no copy of that
    /// CaltetoBuf may be read.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern void calteto_buf_free(CaltetoBuf buf);
    /// <summary>
    /// The query is a Cdecl unmanaged function pointer that returns a byte. A bool return would not
    /// be blittable under default marshalling; a byte crosses as exactly one byte. Load passes a
    /// static method's address here, so the pointer outlives the call without pinning.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_enforce_query(delegate* unmanaged[Cdecl]<byte> query);
    /// <summary>
    /// Pass the address of a caller-owned CaltetoBuf, normally a stack local. Locals never move,
    /// so no fixed is needed. Copy the contents into managed memory, then retire the buffer with
    /// calteto_buf_free.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_active_cell(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// Scalar getters like this one write their answer through an int pointer and keep the int
    /// return for the status. Pass the address of an int local, and read that local only after the
    /// status says the call succeeded.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_active_sheet(long handle, int* result);
    /// <summary>
    /// A JSON argument travels as a byte pointer plus a UIntPtr length. UIntPtr is pointer-sized,
    /// so the length is 4 bytes wide in a 32-bit process and 8 in a 64-bit one. The byte array
    /// behind the pointer must stay under fixed until the call returns.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_chart(long handle, int sheet, byte* jsonPtr, UIntPtr jsonLen);
    /// <summary>
    /// This call takes two spans, name then JSON, and each needs its own fixed. Nesting two fixed
    /// statements roots both arrays for the whole call. An int comes back through result once the
    /// status is checked.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_chart_sheet(long handle, byte* namePtr, UIntPtr nameLen, byte* jsonPtr, UIntPtr jsonLen, int* result);
    /// <summary>
    /// The name span comes first, then the from and to corners as row and column pairs, then the
    /// linked-cell span. Four ints sit between two spans, so a misplaced coordinate still compiles.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_checkbox(long handle, int sheet, byte* namePtr, UIntPtr nameLen, int fromRow, int fromCol, int toRow, int toCol, byte* linkedCellPtr, UIntPtr linkedCellLen);
    /// <summary>
    /// This call has no pointer parameters, so it is not marked unsafe and can be called from safe
    /// code. Only the status int comes back.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_add_col_page_break(long handle, int sheet, int col);
    /// <summary>
    /// The order r1, c1, r2, c2 recurs across this class: first corner row and column, then second
    /// corner row and column. Here the JSON span follows the rectangle.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_conditional_format(long handle, int sheet, int r1, int c1, int r2, int c2, byte* jsonPtr, UIntPtr jsonLen);
    /// <summary>
    /// Here the preset span comes before the rectangle. In calteto_add_conditional_format the JSON
    /// follows the rectangle, so copying a call site between the two needs care.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_connector(long handle, int sheet, byte* presetPtr, UIntPtr presetLen, int r1, int c1, int r2, int c2);
    /// <summary>
    /// The int out value is separate from the status. Read result only after the status is checked,
    /// since the signature alone does not show that the native side writes result on a failing
    /// call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_form_control(long handle, int sheet, byte* jsonPtr, UIntPtr jsonLen, int* result);
    /// <summary>
    /// The target and format spans come first, then the rectangle, then the int out. That is twelve
    /// arguments, four of them adjacent ints, so a transposed coordinate compiles without warning.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_linked_picture(long handle, int sheet, byte* targetPtr, UIntPtr targetLen, byte* formatPtr, UIntPtr formatLen, int r1, int c1, int r2, int c2, int* result);
    /// <summary>
    /// The name span precedes the formula span. scope is an int passed by value after both spans.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_name(long handle, byte* namePtr, UIntPtr nameLen, byte* formulaPtr, UIntPtr formulaLen, int scope);
    /// <summary>
    /// This call takes three spans: name, program id and the object data. The data span is binary,
    /// so its length must be the exact byte count of the array region passed, not a character
    /// count.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_ole(long handle, byte* namePtr, UIntPtr nameLen, byte* progIdPtr, UIntPtr progIdLen, byte* dataPtr, UIntPtr dataLen, int* result);
    /// <summary>
    /// The simple anchor form takes only the from and to cells. calteto_add_picture_full adds an
    /// offset after each coordinate pair.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_picture(long handle, int sheet, byte* dataPtr, UIntPtr dataLen, byte* formatPtr, UIntPtr formatLen, int fromRow, int fromCol, int toRow, int toCol);
    /// <summary>
    /// There are fourteen arguments and nine of them are int, so a swapped coordinate and offset
    /// compiles without complaint. The offsets sit between the from cell pair and the to cell pair.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_picture_full(long handle, int sheet, byte* dataPtr, UIntPtr dataLen, byte* formatPtr, UIntPtr formatLen, int fromRow, int fromCol, int fromRowOffset, int fromColOffset, int toRow, int toCol, int toRowOffset, int toColOffset);
    /// <summary>
    /// pivotIndex is an int chosen on the given sheet. The chart type travels as a span, and an int
    /// comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_pivot_chart(long handle, int sheet, int pivotIndex, byte* chartTypePtr, UIntPtr chartTypeLen, int fromRow, int fromCol, int toRow, int toCol, int* result);
    /// <summary>
    /// location and source are text spans, not coordinate ints, so range references cross as
    /// strings here. The name span comes first.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_pivot_table(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* locationPtr, UIntPtr locationLen, byte* sourcePtr, UIntPtr sourceLen);
    /// <summary>
    /// The answer comes back through a byte pointer rather than an int, as one byte separate from
    /// the status. Pass the address of a byte local. The password span is pinned only for this
    /// call, like every other span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_protected_range(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* sqrefPtr, UIntPtr sqrefLen, byte* passwordPtr, UIntPtr passwordLen, byte* result);
    /// <summary>
    /// One break is added per call. row is a single int, so several breaks take several calls, and
    /// calteto_row_page_breaks reads them all back as one buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_add_row_page_break(long handle, int sheet, int row);
    /// <summary>
    /// cells and values are two separate text spans, each with its own length. An int comes back
    /// through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_scenario(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* cellsPtr, UIntPtr cellsLen, byte* valuesPtr, UIntPtr valuesLen, int* result);
    /// <summary>
    /// The shapeType and text spans both come before the rectangle. Both must be pinned at the same
    /// time for the call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_shape(long handle, int sheet, byte* shapeTypePtr, UIntPtr shapeTypeLen, byte* textPtr, UIntPtr textLen, int r1, int c1, int r2, int c2);
    /// <summary>
    /// This is a workbook-level call, so no sheet index is passed. It contrasts with
    /// calteto_add_slicer_anchored, which places the slicer with a sheet and corner cells.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_slicer(long handle, byte* namePtr, UIntPtr nameLen, byte* sourcePtr, UIntPtr sourceLen);
    /// <summary>
    /// Four spans come first, then five ints. sheet leads the five, followed by row, col, endRow
    /// and endCol.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_slicer_anchored(long handle, byte* namePtr, UIntPtr nameLen, byte* sourcePtr, UIntPtr sourceLen, byte* pivotTablePtr, UIntPtr pivotTableLen, byte* cacheNamePtr, UIntPtr cacheNameLen, int sheet, int row, int col, int endRow, int endCol);
    /// <summary>
    /// The type, data reference and location reference all travel as text spans. All three must be
    /// pinned together for the call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_sparkline(long handle, int sheet, byte* typePtr, UIntPtr typeLen, byte* dataRefPtr, UIntPtr dataRefLen, byte* locationRefPtr, UIntPtr locationRefLen);
    /// <summary>
    /// The rectangle comes before the name span here. In calteto_resize_table the span comes
    /// before the rectangle. Watch the order when copying call sites.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_table(long handle, int sheet, int r1, int c1, int r2, int c2, byte* namePtr, UIntPtr nameLen, byte* columnsPtr, UIntPtr columnsLen, int* result);
    /// <summary>
    /// This uses the same rectangle-then-name order as calteto_add_table, but has no columns span.
    /// An int comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_table_from_range(long handle, int sheet, int r1, int c1, int r2, int c2, byte* namePtr, UIntPtr nameLen, int* result);
    /// <summary>
    /// The single text span precedes the rectangle, the same order calteto_add_shape uses.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_text_box(long handle, int sheet, byte* textPtr, UIntPtr textLen, int r1, int c1, int r2, int c2);
    /// <summary>
    /// The CaltetoBuf result must be retired with calteto_buf_free even if only part of it is
    /// used.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_threaded_comment(long handle, int sheet, int row, int col, byte* authorPtr, UIntPtr authorLen, byte* textPtr, UIntPtr textLen, CaltetoBuf* result);
    /// <summary>
    /// The parent id is passed as bytes. A CaltetoBuf returned by calteto_add_threaded_comment
    /// can supply it only after it has been copied into managed memory, since rule 2 forbids
    /// keeping the native pointer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_threaded_reply(long handle, int sheet, byte* parentIdPtr, UIntPtr parentIdLen, byte* authorPtr, UIntPtr authorLen, byte* textPtr, UIntPtr textLen, CaltetoBuf* result);
    /// <summary>
    /// The plain form takes name, source and date field spans with no sheet or cell. The anchored
    /// variant appends five ints for placement.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_timeline(long handle, byte* namePtr, UIntPtr nameLen, byte* sourcePtr, UIntPtr sourceLen, byte* dateFieldPtr, UIntPtr dateFieldLen);
    /// <summary>
    /// This is the anchored variant. The trailing five ints follow the same order as
    /// calteto_add_slicer_anchored.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_timeline_anchored(long handle, byte* namePtr, UIntPtr nameLen, byte* sourcePtr, UIntPtr sourceLen, byte* dateFieldPtr, UIntPtr dateFieldLen, int sheet, int row, int col, int endRow, int endCol);
    /// <summary>
    /// The rectangle comes first and the JSON after, the same order as
    /// calteto_add_conditional_format.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_add_validation(long handle, int sheet, int r1, int c1, int r2, int c2, byte* jsonPtr, UIntPtr jsonLen);
    /// <summary>
    /// Two four-int rectangles come first: the lr/lc one, then the cr/cc one. destRow and destCol
    /// follow. uniqueOnly is a byte rather than a bool, because a bool parameter is marshalled by
    /// default as a four-byte BOOL and would make the signature non-blittable.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_advanced_filter_copy_to(long handle, int sheet, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, int destRow, int destCol, byte uniqueOnly, int* result);
    /// <summary>
    /// objectIndex is an int. The icon data and icon format spans come before the four corner ints,
    /// and the answer is a single byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_anchor_ole(long handle, int sheet, int objectIndex, byte* iconDataPtr, UIntPtr iconDataLen, byte* iconFormatPtr, UIntPtr iconFormatLen, int fromRow, int fromCol, int toRow, int toCol, byte* result);
    /// <summary>
    /// This has the same two-rectangle layout as calteto_advanced_filter_copy_to but no
    /// destination cell.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_apply_advanced_filter(long handle, int sheet, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, byte uniqueOnly, int* result);
    /// <summary>
    /// No range is passed, only the sheet. An int comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_apply_auto_filter(long handle, int sheet, int* result);
    /// <summary>
    /// subtotalColsPtr is an int array, not text, so pin the int[] with fixed for the call.
    /// hasHeaders is a byte; C# does not convert a bool to byte implicitly, so pass 1 or 0.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_apply_subtotals(long handle, int sheet, int firstRow, int lastRow, int groupCol, int funcCode, int* subtotalColsPtr, UIntPtr subtotalColsLen, byte hasHeaders, int* result);
    /// <summary>
    /// row, col and the typed text span go in together, and a single byte comes back through
    /// result, separate from the status.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_auto_expand_tables(long handle, int sheet, int row, int col, byte* typedTextPtr, UIntPtr typedTextLen, byte* result);
    /// <summary>
    /// The sr/sc rectangle comes first and the dr/dc rectangle second. That is eight ints in a row,
    /// so a swapped pair compiles; the answer is one byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_auto_fill(long handle, int sheet, int sr1, int sc1, int sr2, int sc2, int dr1, int dc1, int dr2, int dc2, byte* result);
    /// <summary>
    /// The filter range comes back as a buffer, not as four ints. calteto_set_auto_filter takes it
    /// as four ints.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_auto_filter_range(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The column and row auto-fit calls each take one int index and return only a status, so
    /// neither is unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_auto_fit_column(long handle, int sheet, int col);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_auto_fit_row(long handle, int sheet, int row);
    /// <summary>
    /// horizontal is a byte flag placed after the rectangle. An int comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_auto_merge_range(long handle, int sheet, int r1, int c1, int r2, int c2, byte horizontal, int* result);
    /// <summary>
    /// The mode comes back as an int, the same type calteto_set_calc_mode takes, so a value read
    /// here can be passed back unchanged.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_calc_mode(long handle, int* result);
    /// <summary>
    /// This entry and its neighbours return CaltetoBuf results. Each one needs its own
    /// calteto_buf_free, even when several are fetched in a row.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cell_all_dependents(long handle, int sheet, int row, int col, CaltetoBuf* result);
    /// <summary>
    /// Direct dependents, formatted text and precedents share the sheet, row, col signature. Each
    /// call fills its own CaltetoBuf.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cell_dependents(long handle, int sheet, int row, int col, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cell_formatted_text(long handle, int sheet, int row, int col, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cell_precedents(long handle, int sheet, int row, int col, CaltetoBuf* result);
    /// <summary>
    /// The run count arrives as an int through result, while calteto_cell_rich_text returns the
    /// runs themselves as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cell_rich_run_count(long handle, int sheet, int row, int col, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cell_rich_text(long handle, int sheet, int row, int col, CaltetoBuf* result);
    /// <summary>
    /// index is a plain int selecting an entry. The result buffer is owned by the caller once
    /// filled, and is retired with calteto_buf_free.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cf_at(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// This count pairs with calteto_cf_at. Both take the same handle and sheet, so a count read
    /// here applies to that one sheet only.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_cf_count(long handle, int sheet, int* result);
    /// <summary>
    /// Each chart on a sheet is read by int index into a separate buffer, which must be freed on
    /// its own.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_chart_at(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// Chart counts here are per sheet. calteto_chart_sheet_count counts chart sheets workbook-wide
    /// with no sheet argument.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_chart_count(long handle, int sheet, int* result);
    /// <summary>
    /// Chart sheets are addressed by index alone. Unlike calteto_chart_at, there is no sheet
    /// argument.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_chart_sheet_chart_at(long handle, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_chart_sheet_count(long handle, int* result);
    /// <summary>
    /// The chart sheet's name comes back as a buffer, selected by the same index used with
    /// calteto_chart_sheet_chart_at.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_chart_sheet_name(long handle, int index, CaltetoBuf* result);
    /// <summary>
    /// The clear calls that return only a status take no pointers, so they are not marked unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_auto_filter(long handle, int sheet);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_charts(long handle, int sheet);
    /// <summary>
    /// colIndex selects one column's filter. calteto_clear_auto_filter takes no column.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_column_filter(long handle, int sheet, int colIndex);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_conditional_formats(long handle, int sheet);
    /// <summary>
    /// Unlike most clear calls, this one takes a rectangle and writes an int through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_clear_hyperlinks(long handle, int sheet, int r1, int c1, int r2, int c2, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_page_breaks(long handle, int sheet);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_paper_size(long handle, int sheet);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_pictures(long handle, int sheet);
    /// <summary>
    /// This clear answers through a byte pointer, so it is unsafe, while neighbouring status-only
    /// clears are not.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_clear_sheet_background(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_clear_validations(long handle, int sheet);
    /// <summary>
    /// Column breaks are added one int at a time through calteto_add_col_page_break, but they come
    /// back together as one buffer here.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_col_page_breaks(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The style id comes back as an int, the same kind of value calteto_set_col_style takes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_col_style_id(long handle, int sheet, int col, int* result);
    /// <summary>
    /// Widths come back as a double through a double pointer, matching the double that
    /// calteto_set_col_width takes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_col_width(long handle, int sheet, int col, double* result);
    /// <summary>
    /// Both handles are long, so swapping destHandle and srcHandle compiles silently. The
    /// destination comes first.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_combine_from(long destHandle, long srcHandle, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_comment_runs(long handle, int sheet, int row, int col, CaltetoBuf* result);
    /// <summary>
    /// Workbook-level JSON getters take only the handle and a buffer. Copy the text out before
    /// freeing it.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_connections_json(long handle, CaltetoBuf* result);
    /// <summary>
    /// sourcesPtr is an int array that must stay pinned for the call. funcCode is an int value, and
    /// the output comes back in a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_consolidate_ranges(long handle, int destSheet, int destRow, int destCol, int* sourcesPtr, UIntPtr sourcesLen, int funcCode, CaltetoBuf* result);
    /// <summary>
    /// This has the same arguments as calteto_consolidate_ranges plus two byte flags, topRow then
    /// leftColumn, placed before the buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_consolidate_ranges_by_labels(long handle, int destSheet, int destRow, int destCol, int* sourcesPtr, UIntPtr sourcesLen, int funcCode, byte topRow, byte leftColumn, CaltetoBuf* result);
    /// <summary>
    /// No handle is passed, so the conversion sees only the formula span and the anchorRow and
    /// anchorCol ints. toR1c1 is a byte flag.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_convert_formula(byte* formulaPtr, UIntPtr formulaLen, int anchorRow, int anchorCol, byte toR1c1, CaltetoBuf* result);
    /// <summary>
    /// The source sheet and rectangle come first, then the destination sheet and one top-left cell,
    /// then the paste type as a text span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_copy_range_to(long handle, int srcSheet, int r1, int c1, int r2, int c2, int dstSheet, int dstRow, int dstCol, byte* pasteTypePtr, UIntPtr pasteTypeLen);
    /// <summary>
    /// src is an int sheet index. The new name is a span, and an int comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_copy_sheet(long handle, int src, byte* namePtr, UIntPtr nameLen, int* result);
    /// <summary>
    /// The destination handle comes first, then the source handle, then the source sheet index.
    /// Both workbooks are involved in the one call, so both handles must be live for it.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_copy_sheet_from(long destHandle, long srcHandle, int srcSheet, byte* newNamePtr, UIntPtr newNameLen, int* result);
    /// <summary>
    /// The new workbook handle comes back through a long pointer. It is a value, not an address, so
    /// keeping it after the call is what rule 2 permits.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_create(long* result);
    /// <summary>
    /// This follows the same handle rule as calteto_create.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_create_columnar(long* result);
    /// <summary>
    /// This takes only a name span. calteto_insert_sheet also takes a position index, placed ahead
    /// of the name.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_create_sheet(long handle, byte* namePtr, UIntPtr nameLen, int* result);
    /// <summary>
    /// This getter and the next take only the handle. The text of each buffer must be copied out
    /// before calteto_buf_free.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_custom_properties_json(long handle, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_custom_table_styles_json(long handle, CaltetoBuf* result);
    /// <summary>
    /// The 1904 date setting comes back as one byte, and calteto_set_date1904 takes one byte, so
    /// the value round-trips unchanged.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_date1904(long handle, byte* result);
    /// <summary>
    /// The parameter order is col, lastCol, rowStart, rowEnd. This does not mirror
    /// calteto_insert_cells_right, which takes col, rowStart, rowEnd, count.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_delete_cells_left(long handle, int sheet, int col, int lastCol, int rowStart, int rowEnd);
    /// <summary>
    /// The parameter order is row, lastRow, colStart, colEnd. This does not mirror
    /// calteto_insert_cells_down, which takes row, colStart, colEnd, count.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_delete_cells_up(long handle, int sheet, int row, int lastRow, int colStart, int colEnd);
    /// <summary>
    /// The start index comes before the count, as in calteto_delete_rows and the insert calls. Both
    /// are int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_delete_cols(long handle, int sheet, int startCol, int count);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_delete_rows(long handle, int sheet, int startRow, int count);
    /// <summary>
    /// Only the handle and an int index cross, and only a status comes back.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_delete_sheet(long handle, int index);
    /// <summary>
    /// The formula span comes first, then the sheet index, and the value comes back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_evaluate(long handle, byte* formulaPtr, UIntPtr formulaLen, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The external link count pairs with calteto_external_link_source, which reads one entry by
    /// int index. calteto_external_links_json returns them all at once.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_external_link_count(long handle, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_external_link_source(long handle, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_external_links_json(long handle, CaltetoBuf* result);
    /// <summary>
    /// No handle is passed: only the feature name span and a one-byte answer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_feature_allowed(byte* featurePtr, UIntPtr featureLen, byte* result);
    /// <summary>
    /// One formula span applies to a whole rectangle, and the rectangle comes before the formula
    /// here.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_fill_formula(long handle, int sheet, int r1, int c1, int r2, int c2, byte* formulaPtr, UIntPtr formulaLen);
    /// <summary>
    /// The four byte flags come in fixed order: caseSensitive, matchEntire, wildcard, regex. Each
    /// is a byte, and C# will not convert a bool to byte implicitly, so pass 1 or 0 for each.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_find(long handle, int sheet, byte* textPtr, UIntPtr textLen, byte caseSensitive, byte matchEntire, byte wildcard, byte regex, CaltetoBuf* result);
    /// <summary>
    /// The formatted form drops the regex flag and puts a format JSON span in its place. Matches
    /// still come back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_find_formatted(long handle, int sheet, byte* textPtr, UIntPtr textLen, byte caseSensitive, byte matchEntire, byte wildcard, byte* formatJsonPtr, UIntPtr formatJsonLen, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_first_page_number(long handle, int sheet, int* result);
    /// <summary>
    /// Height and width are read separately as ints, while calteto_set_fit_to_page sets width and
    /// height together in one call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_fit_to_height(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_fit_to_width(long handle, int sheet, int* result);
    /// <summary>
    /// Form controls are read one at a time by int index. The count from calteto_form_control_count
    /// applies to the same sheet.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_form_control_at(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_form_control_count(long handle, int sheet, int* result);
    /// <summary>
    /// No handle is passed, so no workbook setting reaches this formatting. The value is a double
    /// passed by value, and the format code is a span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_format_number(double value, byte* codePtr, UIntPtr codeLen, CaltetoBuf* result);
    /// <summary>
    /// The localized form adds a locale tag span after the code span. Otherwise it matches
    /// calteto_format_number.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_format_number_localized(double value, byte* codePtr, UIntPtr codeLen, byte* localeTagPtr, UIntPtr localeTagLen, CaltetoBuf* result);
    /// <summary>
    /// Formatted columns and formatted rows each come back in their own buffer, and each needs its
    /// own calteto_buf_free.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_formatted_cols(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_formatted_rows(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// This takes the workbook handle as a long, while calteto_buf_free takes a CaltetoBuf struct,
    /// so the compiler stops either being passed to the other. Only a status comes back.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_free(long handle);
    /// <summary>
    /// Freeze panes are set with two ints through calteto_set_freeze_panes but read back here as a
    /// buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_freeze_panes_get(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The function catalogue calls take no handle. The count is an int, existence is a byte, and
    /// the names come back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_function_count(int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_function_exists(byte* namePtr, UIntPtr nameLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_function_names(CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_get_comment(long handle, int sheet, int row, int col, CaltetoBuf* result);
    /// <summary>
    /// The key is a span and the value comes back as a buffer. The setter calteto_set_doc_property
    /// takes key then value.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_get_doc_property(long handle, byte* keyPtr, UIntPtr keyLen, CaltetoBuf* result);
    /// <summary>
    /// The hyperlink is read back as one buffer, while calteto_set_hyperlink takes three separate
    /// spans.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_get_hyperlink(long handle, int sheet, int row, int col, CaltetoBuf* result);
    /// <summary>
    /// The target sheet, row and col come first, then the double targetValue, then the changing
    /// sheet, row and col. The resulting double is written through result, so pass the address of a
    /// double local.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_goal_seek(long handle, int tSheet, int tRow, int tCol, double targetValue, int cSheet, int cRow, int cCol, double* result);
    /// <summary>
    /// membersPtr is an int array. Pin it along with the name span for the call, and read the int
    /// out through result afterwards.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_group_shapes(long handle, int sheet, byte* namePtr, UIntPtr nameLen, int* membersPtr, UIntPtr membersLen, int* result);
    /// <summary>
    /// The auto-filter presence check answers with one byte through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_has_auto_filter(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_has_page_setup(long handle, int sheet, byte* result);
    /// <summary>
    /// section is a text span, and the picture data comes back as a buffer that must be copied
    /// before it is freed.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_header_footer_picture_data(long handle, int sheet, byte* sectionPtr, UIntPtr sectionLen, CaltetoBuf* result);
    /// <summary>
    /// The parameter order is row, colStart, colEnd, count. See the note at
    /// calteto_delete_cells_up.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_insert_cells_down(long handle, int sheet, int row, int colStart, int colEnd, int count);
    /// <summary>
    /// The parameter order is col, rowStart, rowEnd, count. See the note at
    /// calteto_delete_cells_left.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_insert_cells_right(long handle, int sheet, int col, int rowStart, int rowEnd, int count);
    /// <summary>
    /// The insert_cols and insert_rows calls take start then count, the same order as the delete
    /// calls.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_insert_cols(long handle, int sheet, int startCol, int count);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_insert_rows(long handle, int sheet, int startRow, int count);
    /// <summary>
    /// index comes before the name here. calteto_create_sheet takes the name alone.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_insert_sheet(long handle, int index, byte* namePtr, UIntPtr nameLen, int* result);
    /// <summary>
    /// Style JSON turns into an int id here. That id is what calteto_set_col_style,
    /// calteto_set_row_style and calteto_update_named_style take as styleId.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_intern_style(long handle, byte* jsonPtr, UIntPtr jsonLen, int* result);
    /// <summary>
    /// The is_* getters answer through a byte pointer, so each needs the address of a byte local.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_col_hidden(long handle, int sheet, int col, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_col_width_custom(long handle, int sheet, int col, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_fit_to_page(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_page_landscape(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_paper_size_declared(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_row_height_custom(long handle, int sheet, int row, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_row_hidden(long handle, int sheet, int row, byte* result);
    /// <summary>
    /// Sheet protection is read as one byte here. calteto_sheet_protection returns the full
    /// settings as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_sheet_protected(long handle, int sheet, byte* result);
    /// <summary>
    /// Structure and window locks are read through two separate byte getters, matching the two byte
    /// flags of calteto_protect_workbook.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_workbook_structure_locked(long handle, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_is_workbook_windows_locked(long handle, byte* result);
    /// <summary>
    /// This is workbook-independent. The status text arrives in a CaltetoBuf.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_license_status(CaltetoBuf* result);
    /// <summary>
    /// The locale tag comes back as a buffer, and calteto_set_locale takes it as a span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_locale(long handle, CaltetoBuf* result);
    /// <summary>
    /// The formula span comes first, then the locale tag span. toCanonical is a byte flag, and the
    /// result is a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_localize_formula(byte* formulaPtr, UIntPtr formulaLen, byte* localeTagPtr, UIntPtr localeTagLen, byte toCanonical, CaltetoBuf* result);
    /// <summary>
    /// Merge and unmerge take the same rectangle, return only a status, and are not unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_merge_region(long handle, int sheet, int r1, int c1, int r2, int c2);
    /// <summary>
    /// All merged regions arrive together in one buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_merged_regions(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// from and to are both int sheet positions, so swapping them compiles.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_move_sheet(long handle, int from, int to);
    /// <summary>
    /// Defined names are read one at a time by int index. The count comes from calteto_name_count.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_name_at(long handle, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_name_count(long handle, int* result);
    /// <summary>
    /// The count is an int, and calteto_named_style_id turns a name span into an int style id.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_named_style_count(long handle, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_named_style_id(long handle, byte* namePtr, UIntPtr nameLen, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_ods_untranslated_formula(long handle, CaltetoBuf* result);
    /// <summary>
    /// OLE objects are addressed by index with no sheet argument. Data, name and program id come
    /// back in three separate buffers, each freed on its own.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_ole_count(long handle, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_ole_data(long handle, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_ole_name(long handle, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_ole_prog_id(long handle, int index, CaltetoBuf* result);
    /// <summary>
    /// The path is a byte span, so it must be encoded to bytes and pinned before the call. The new
    /// handle comes back through a long pointer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_open(byte* pathPtr, UIntPtr pathLen, long* result);
    /// <summary>
    /// The data span holds the whole workbook in memory. A format span follows it, and the handle
    /// comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_open_bytes(byte* dataPtr, UIntPtr dataLen, byte* formatPtr, UIntPtr formatLen, long* result);
    /// <summary>
    /// The password variants add one more span after the others. The password bytes stay pinned
    /// only for the duration of the call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_open_bytes_password(byte* dataPtr, UIntPtr dataLen, byte* formatPtr, UIntPtr formatLen, byte* passwordPtr, UIntPtr passwordLen, long* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_open_password(byte* pathPtr, UIntPtr pathLen, byte* passwordPtr, UIntPtr passwordLen, long* result);
    /// <summary>
    /// Margins come back as a buffer, while calteto_set_page_margins takes six separate doubles.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_page_margins(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// Page order comes back as a byte, matching the byte accepted by calteto_set_page_order.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_page_order(long handle, int sheet, byte* result);
    /// <summary>
    /// Scale and paper size are ints both ways: read through int pointers and set by value.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_page_scale(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_paper_size(long handle, int sheet, int* result);
    /// <summary>
    /// This is workbook-independent. It parses input text into a CaltetoBuf result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_parse_input(byte* textPtr, UIntPtr textLen, CaltetoBuf* result);
    /// <summary>
    /// This simple getter is the read-side counterpart of the four corner ints passed to
    /// calteto_add_picture.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_picture_anchor(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// This is the full-anchor getter, the counterpart of calteto_add_picture_full.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_picture_anchor_full(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// Pictures are counted per sheet. Each one is then read by int index: data, format and link
    /// target come back in separate buffers.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_picture_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_picture_data(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_picture_format(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_picture_link_target(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// The pivot edit calls share a prefix of handle, sheet and pivot index, and end with a
    /// one-byte answer through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_add_calculated_field(long handle, int sheet, int index, byte* namePtr, UIntPtr nameLen, byte* formulaPtr, UIntPtr formulaLen, byte* result);
    /// <summary>
    /// The field, name and formula spans come in that order. All three must be pinned at the same
    /// time for the call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_add_calculated_item(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* namePtr, UIntPtr nameLen, byte* formulaPtr, UIntPtr formulaLen, byte* result);
    /// <summary>
    /// The field, aggregation and customName spans come in that order, each with its own UIntPtr
    /// length.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_add_data_field(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* aggregationPtr, UIntPtr aggregationLen, byte* customNamePtr, UIntPtr customNameLen, byte* result);
    /// <summary>
    /// area is a text span, not an int, so the area choice crosses as text.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_add_field(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* areaPtr, UIntPtr areaLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_count(long handle, int sheet, int* result);
    /// <summary>
    /// Date grouping takes its unit as a span. The numeric form below takes three doubles instead.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_group_field_date(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* byPtr, UIntPtr byLen, byte* result);
    /// <summary>
    /// start, end and interval are doubles passed by value, so only the field name needs pinning.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_group_field_numeric(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, double start, double end, double interval, byte* result);
    /// <summary>
    /// This looks up a pivot index from a name span. The resulting int feeds the index argument of
    /// the other pivot calls on the same sheet.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_index_by_name(long handle, int sheet, byte* namePtr, UIntPtr nameLen, int* result);
    /// <summary>
    /// Info, location, source and name are each read into their own buffer by pivot index.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_info(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_item_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_location(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// The area span comes first, then the from and to positions, both int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_move_field(long handle, int sheet, int index, byte* areaPtr, UIntPtr areaLen, int from, int to, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_name(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_page_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, CaltetoBuf* result);
    /// <summary>
    /// Refresh writes an int through result rather than the one-byte answer most pivot edits use.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_refresh(long handle, int sheet, int index, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_remove_calculated_field(long handle, int sheet, int index, byte* namePtr, UIntPtr nameLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_remove_calculated_item(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* namePtr, UIntPtr nameLen, byte* result);
    /// <summary>
    /// The area span plus an int position picks one field, and the remaining arguments act on that
    /// field.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_remove_field(long handle, int sheet, int index, byte* areaPtr, UIntPtr areaLen, int position, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_set_field_caption(long handle, int sheet, int index, byte* areaPtr, UIntPtr areaLen, int position, byte* captionPtr, UIntPtr captionLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_set_field_subtotals(long handle, int sheet, int index, byte* areaPtr, UIntPtr areaLen, int position, byte show, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_set_grand_total_caption(long handle, int sheet, int index, byte* captionPtr, UIntPtr captionLen, byte* result);
    /// <summary>
    /// Two byte flags follow the index: grandTotalRow first, then grandTotalColumn.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_set_grand_totals(long handle, int sheet, int index, byte grandTotalRow, byte grandTotalColumn, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_set_layout(long handle, int sheet, int index, byte* layoutPtr, UIntPtr layoutLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_source(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_pivot_ungroup_field(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* result);
    /// <summary>
    /// The print area comes back as a buffer and is set as a span through calteto_set_print_area.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_area(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_black_and_white(long handle, int sheet, byte* result);
    /// <summary>
    /// Centering is set with two bytes, horizontal then vertical, but read back here as one buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_centered(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// This getter returns an int mode, matching the int accepted by calteto_set_print_comments.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_comments(long handle, int sheet, int* result);
    /// <summary>
    /// The draft, gridlines and headings print settings each come back as one byte, and each setter
    /// takes one byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_draft(long handle, int sheet, byte* result);
    /// <summary>
    /// This getter returns an int mode, matching calteto_set_print_errors.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_errors(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_gridlines(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_headings(long handle, int sheet, byte* result);
    /// <summary>
    /// Resolution comes back as an int. calteto_set_print_resolution takes it as the int dpi.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_resolution(long handle, int sheet, int* result);
    /// <summary>
    /// Title columns and title rows are read as buffers and set as spans.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_title_columns(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_print_title_rows(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The plain protect takes no password. calteto_protect_sheet_options takes a password span and
    /// an options JSON span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_protect_sheet(long handle, int sheet);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_protect_sheet_options(long handle, int sheet, byte* passwordPtr, UIntPtr passwordLen, byte* optionsJsonPtr, UIntPtr optionsJsonLen);
    /// <summary>
    /// The password span comes first, then two byte flags: lockStructure before lockWindows.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_protect_workbook(long handle, byte* passwordPtr, UIntPtr passwordLen, byte lockStructure, byte lockWindows);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_protected_ranges(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The range getters below all return a CaltetoBuf for r1, c1, r2, c2. Each result needs its
    /// own free.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_range_array_formula_refs(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result);
    /// <summary>
    /// Flags, formulas, numbers, styles and values are each read for the same rectangle into
    /// separate buffers.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_range_content_flags(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_range_formulas(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_range_numbers(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_range_styles(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_range_values(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result);
    /// <summary>
    /// Recalculation takes only the handle and returns only a status, so it is not unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_recalculate(long handle);
    /// <summary>
    /// This returns only a status, like calteto_recalculate.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_recalculate_all(long handle);
    /// <summary>
    /// The remove calls answer through a byte, separate from the status. A single call can report a
    /// status and a one-byte answer, and both should be read.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_chart(long handle, int sheet, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_chart_sheet(long handle, int index, byte* result);
    /// <summary>
    /// Comment removal by cell returns only a status, with no byte answer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_remove_comment(long handle, int sheet, int row, int col);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_conditional_format(long handle, int sheet, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_custom_property(long handle, byte* namePtr, UIntPtr nameLen, byte* result);
    /// <summary>
    /// keyColumnsPtr is an int array and hasHeader is a byte; an int comes back through result. The
    /// rectangle precedes the key array.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_duplicates(long handle, int sheet, int r1, int c1, int r2, int c2, int* keyColumnsPtr, UIntPtr keyColumnsLen, byte hasHeader, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_external_link(long handle, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_form_control(long handle, int sheet, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_header_footer_picture(long handle, int sheet, byte* sectionPtr, UIntPtr sectionLen, byte* result);
    /// <summary>
    /// Hyperlink removal for one cell returns only a status. calteto_clear_hyperlinks works on a
    /// rectangle and reports an int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_remove_hyperlink(long handle, int sheet, int row, int col);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_name(long handle, byte* namePtr, UIntPtr nameLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_named_style(long handle, byte* namePtr, UIntPtr nameLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_ole(long handle, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_picture(long handle, int sheet, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_protected_range(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_shape(long handle, int sheet, int index, byte* result);
    /// <summary>
    /// Tables are removed by name span, not by index.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_table(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* result);
    /// <summary>
    /// Threaded comments are removed by an id span rather than by cell.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_threaded_comment(long handle, int sheet, byte* idPtr, UIntPtr idLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_remove_validation(long handle, int sheet, int index, byte* result);
    /// <summary>
    /// The new name is a span, and only the status comes back.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_rename_sheet(long handle, int index, byte* newNamePtr, UIntPtr newNameLen);
    /// <summary>
    /// width and height are ints passed by value. The image comes back in a CaltetoBuf that must
    /// be copied before it is freed.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_render_chart_to_png(long handle, int sheet, int chartIndex, int width, int height, CaltetoBuf* result);
    /// <summary>
    /// The SVG form takes the same arguments as calteto_render_chart_to_png and also returns a
    /// buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_render_chart_to_svg(long handle, int sheet, int chartIndex, int width, int height, CaltetoBuf* result);
    /// <summary>
    /// The output goes to the path span, so no buffer comes back, and only the path needs pinning.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_render_pdf(long handle, byte* pathPtr, UIntPtr pathLen);
    /// <summary>
    /// Unlike calteto_render_pdf, this returns its output in a CaltetoBuf.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_render_pdf_options(long handle, byte* optionsJsonPtr, UIntPtr optionsJsonLen, CaltetoBuf* result);
    /// <summary>
    /// The format and options JSON spans come in that order, then the output buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_render_sheet_image(long handle, int sheet, byte* formatPtr, UIntPtr formatLen, byte* optionsJsonPtr, UIntPtr optionsJsonLen, CaltetoBuf* result);
    /// <summary>
    /// The flag order matches calteto_find: caseSensitive, matchEntire, wildcard, regex. The
    /// replacement count comes back as an int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_replace_all(long handle, int sheet, byte* findPtr, UIntPtr findLen, byte* replacePtr, UIntPtr replaceLen, byte caseSensitive, byte matchEntire, byte wildcard, byte regex, int* result);
    /// <summary>
    /// The formatted replace drops regex and adds a format JSON span after wildcard. The count
    /// still comes back as an int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_replace_all_formatted(long handle, int sheet, byte* findPtr, UIntPtr findLen, byte* replacePtr, UIntPtr replaceLen, byte caseSensitive, byte matchEntire, byte wildcard, byte* formatJsonPtr, UIntPtr formatJsonLen, int* result);
    /// <summary>
    /// The answer is a single byte, where calteto_add_table returns an int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_resize_table(long handle, int sheet, byte* namePtr, UIntPtr nameLen, int r1, int c1, int r2, int c2, byte* result);
    /// <summary>
    /// Turns a style id into a CaltetoBuf description.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_resolve_style(long handle, int styleId, CaltetoBuf* result);
    /// <summary>
    /// Heights come back as doubles, matching the double that calteto_set_row_height takes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_row_height(long handle, int sheet, int row, double* result);
    /// <summary>
    /// The outline level is read one row at a time, while calteto_set_rows_outline_level sets a
    /// first-to-last span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_row_outline_level(long handle, int sheet, int row, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_row_page_breaks(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_row_style_id(long handle, int sheet, int row, int* result);
    /// <summary>
    /// Saving to a path returns only a status. calteto_save_bytes returns the bytes instead.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_save(long handle, byte* pathPtr, UIntPtr pathLen);
    /// <summary>
    /// The saved bytes come back in a CaltetoBuf. Copy them out before calling calteto_buf_free.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_save_bytes(long handle, byte* formatPtr, UIntPtr formatLen, CaltetoBuf* result);
    /// <summary>
    /// sheet picks one sheet. delimiter is an int rather than a char, and raw and bom are byte
    /// flags.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_save_csv(long handle, byte* pathPtr, UIntPtr pathLen, int sheet, int delimiter, byte raw, byte bom);
    /// <summary>
    /// The password span follows the path span, and both are pinned only for the call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_save_encrypted(long handle, byte* pathPtr, UIntPtr pathLen, byte* passwordPtr, UIntPtr passwordLen);
    /// <summary>
    /// singleFile is a byte flag after the path span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_save_html(long handle, byte* pathPtr, UIntPtr pathLen, byte singleFile);
    /// <summary>
    /// formulaPolicy is an int value. The byte flags skipComments and skipHyperlinks follow it.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_save_with_options(long handle, byte* pathPtr, UIntPtr pathLen, int formulaPolicy, byte skipComments, byte skipHyperlinks);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_scenario_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_scenario_name(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// Scroll position and selection are each read back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_scroll_position(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_selection_sqref(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The active cell and the selection are both passed as text spans, the cell first and then the
    /// sqref.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_active_cell(long handle, int sheet, byte* cellPtr, UIntPtr cellLen, byte* sqrefPtr, UIntPtr sqrefLen);
    /// <summary>
    /// This sets the active sheet by int index alone. calteto_active_sheet reads it back through an
    /// int pointer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_active_sheet(long handle, int index);
    /// <summary>
    /// The rectangle comes first and the formula span after.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_array_formula(long handle, int sheet, int r1, int c1, int r2, int c2, byte* formulaPtr, UIntPtr formulaLen);
    /// <summary>
    /// This sets the filter rectangle as four ints, which calteto_auto_filter_range reads back as a
    /// buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_auto_filter(long handle, int sheet, int r1, int c1, int r2, int c2);
    /// <summary>
    /// The base width is an int here, while calteto_set_default_col_width takes a double.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_base_col_width(long handle, int sheet, int width);
    /// <summary>
    /// mode is an int. calteto_calc_mode reads it back through an int pointer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_calc_mode(long handle, int mode);
    /// <summary>
    /// first and last bound the column group, and collapsed is a byte flag.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_col_group_collapsed(long handle, int sheet, int first, int last, byte collapsed);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_col_hidden(long handle, int sheet, int col, byte hidden);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_col_style(long handle, int sheet, int col, int styleId);
    /// <summary>
    /// width is a double passed by value, so no pointer is involved.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_col_width(long handle, int sheet, int col, double width);
    /// <summary>
    /// level is an int applied from first to last.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_cols_outline_level(long handle, int sheet, int first, int last, int level);
    /// <summary>
    /// cellColor is a byte flag, and the colour itself travels as a hex span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_column_color_filter(long handle, int sheet, int colIndex, byte cellColor, byte* hexPtr, UIntPtr hexLen);
    /// <summary>
    /// There are two operator and value pairs: op1 with val1, then op2 with val2. The ops are ints,
    /// and andJoin is a byte flag placed last.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_column_custom_filter(long handle, int sheet, int colIndex, int op1, byte* val1Ptr, UIntPtr val1Len, int op2, byte* val2Ptr, UIntPtr val2Len, byte andJoin);
    /// <summary>
    /// blank is a byte flag placed before the items JSON span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_column_date_filter(long handle, int sheet, int colIndex, byte blank, byte* itemsJsonPtr, UIntPtr itemsJsonLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_column_dynamic_filter(long handle, int sheet, int colIndex, byte* typePtr, UIntPtr typeLen);
    /// <summary>
    /// The filter values travel as one span rather than as an array of strings.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_column_filter_values(long handle, int sheet, int colIndex, byte* valuesPtr, UIntPtr valuesLen);
    /// <summary>
    /// There are no pointer arguments: percent and bottom are byte flags around the double value,
    /// so this import is not unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_column_top10_filter(long handle, int sheet, int colIndex, byte percent, double value, byte bottom);
    /// <summary>
    /// The author span comes first, then the text span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_comment(long handle, int sheet, int row, int col, byte* authorPtr, UIntPtr authorLen, byte* textPtr, UIntPtr textLen);
    /// <summary>
    /// widthPt and heightPt are doubles and visible is a byte. The answer is one byte through
    /// result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_comment_layout(long handle, int sheet, int row, int col, double widthPt, double heightPt, byte visible, byte* result);
    /// <summary>
    /// The rich form takes runs as a JSON span where calteto_set_comment takes plain text, and it
    /// answers with a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_comment_rich(long handle, int sheet, int row, int col, byte* authorPtr, UIntPtr authorLen, byte* runsJsonPtr, UIntPtr runsJsonLen, byte* result);
    /// <summary>
    /// The connection name span comes first, then the command span, and the answer is one byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_connection_command(long handle, byte* namePtr, UIntPtr nameLen, byte* commandPtr, UIntPtr commandLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_connection_string(long handle, byte* namePtr, UIntPtr nameLen, byte* connectionPtr, UIntPtr connectionLen, byte* result);
    /// <summary>
    /// Custom properties use one setter per value type: bool as a byte, number as a double, and
    /// text and date as spans. Each takes the name span first.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_custom_property_bool(long handle, byte* namePtr, UIntPtr nameLen, byte value);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_custom_property_date(long handle, byte* namePtr, UIntPtr nameLen, byte* isoDatePtr, UIntPtr isoDateLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_custom_property_number(long handle, byte* namePtr, UIntPtr nameLen, double value);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_custom_property_text(long handle, byte* namePtr, UIntPtr nameLen, byte* valuePtr, UIntPtr valueLen);
    /// <summary>
    /// Custom table styles are set from a JSON span and read back by
    /// calteto_custom_table_styles_json.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_custom_table_styles_json(long handle, byte* jsonPtr, UIntPtr jsonLen);
    /// <summary>
    /// on is a byte flag, read back by calteto_date1904.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_date1904(long handle, byte on);
    /// <summary>
    /// The default column width is a double, while calteto_set_base_col_width takes an int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_default_col_width(long handle, int sheet, double width);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_default_font(long handle, byte* jsonPtr, UIntPtr jsonLen);
    /// <summary>
    /// The default row height is a double in points. The custom marker is set separately as a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_default_row_height(long handle, int sheet, double points);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_default_row_height_custom(long handle, int sheet, byte custom);
    /// <summary>
    /// The key span comes first, then the value span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_doc_property(long handle, byte* keyPtr, UIntPtr keyLen, byte* valuePtr, UIntPtr valueLen);
    /// <summary>
    /// index picks the external link, and newPath is a span. The answer is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_external_link_source(long handle, int index, byte* newPathPtr, UIntPtr newPathLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_first_page_number(long handle, int sheet, int number);
    /// <summary>
    /// width and height are ints passed together in one call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_fit_to_page(long handle, int sheet, int width, int height);
    /// <summary>
    /// All formulas for the rectangle travel in a single span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_formulas(long handle, int sheet, int r1, int c1, int r2, int c2, byte* formulasPtr, UIntPtr formulasLen);
    /// <summary>
    /// freezeRow comes first, then freezeCol, both int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_freeze_panes(long handle, int sheet, int freezeRow, int freezeCol);
    /// <summary>
    /// The section, data and format spans come first, then width and height in points as doubles.
    /// The answer is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_header_footer_picture(long handle, int sheet, byte* sectionPtr, UIntPtr sectionLen, byte* dataPtr, UIntPtr dataLen, byte* formatPtr, UIntPtr formatLen, double widthPt, double heightPt, byte* result);
    /// <summary>
    /// Three spans come in this order: address, display, tooltip. All three must be pinned
    /// together.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_hyperlink(long handle, int sheet, int row, int col, byte* addressPtr, UIntPtr addressLen, byte* displayPtr, UIntPtr displayLen, byte* tooltipPtr, UIntPtr tooltipLen);
    /// <summary>
    /// enabled is a byte, maxIter an int and maxChange a double, in that order.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_iterative_calc(long handle, byte enabled, int maxIter, double maxChange);
    /// <summary>
    /// This is workbook-independent. It takes the token and platform spans and returns a
    /// CaltetoBuf.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_license(byte* tokenPtr, UIntPtr tokenLen, byte* platformPtr, UIntPtr platformLen, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_locale(long handle, byte* tagPtr, UIntPtr tagLen);
    /// <summary>
    /// styleId is an int, as produced by calteto_intern_style or calteto_named_style_id.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_named_style(long handle, byte* namePtr, UIntPtr nameLen, int styleId);
    /// <summary>
    /// dataPtr points at doubles, so pin the double[] for the call. Its length travels separately
    /// from the rectangle.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_numbers(long handle, int sheet, int r1, int c1, int r2, int c2, double* dataPtr, UIntPtr dataLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_ole_data(long handle, int index, byte* dataPtr, UIntPtr dataLen, byte* result);
    /// <summary>
    /// Six doubles come in the order left, right, top, bottom, header, footer. All share one type,
    /// so a swap compiles.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_page_margins(long handle, int sheet, double left, double right, double top, double bottom, double header, double footer);
    /// <summary>
    /// overThenDown is a byte flag. It is read back by calteto_page_order.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_page_order(long handle, int sheet, byte overThenDown);
    /// <summary>
    /// landscape is a byte flag, read back by calteto_is_page_landscape.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_page_orientation(long handle, int sheet, byte landscape);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_page_scale(long handle, int sheet, int scale);
    /// <summary>
    /// code is an int, read back through calteto_paper_size. calteto_clear_paper_size removes it.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_paper_size(long handle, int sheet, int code);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_picture_link_target(long handle, int sheet, int index, byte* targetPtr, UIntPtr targetLen, byte* result);
    /// <summary>
    /// ascending and byValueDataField are ints here, not byte flags.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_field_sort(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, int ascending, int byValueDataField, byte* result);
    /// <summary>
    /// The field span comes first, then the visible span, and the answer is one byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_item_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* visiblePtr, UIntPtr visibleLen, byte* result);
    /// <summary>
    /// op and value are both spans, after the field span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_label_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* opPtr, UIntPtr opLen, byte* valuePtr, UIntPtr valueLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_page_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, byte* itemPtr, UIntPtr itemLen, byte* result);
    /// <summary>
    /// position is an int, then come the mode, base field and base item spans in that order.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_show_data_as(long handle, int sheet, int index, int position, byte* modePtr, UIntPtr modeLen, byte* baseFieldPtr, UIntPtr baseFieldLen, byte* baseItemPtr, UIntPtr baseItemLen, byte* result);
    /// <summary>
    /// The name span is followed by five byte flags in this order: rowHeaders, colHeaders,
    /// rowStripes, colStripes, lastColumn.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_style(long handle, int sheet, int index, byte* namePtr, UIntPtr nameLen, byte rowHeaders, byte colHeaders, byte rowStripes, byte colStripes, byte lastColumn, byte* result);
    /// <summary>
    /// dataField is an int and value a double, then the byPercent and bottom bytes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_top_n_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, int dataField, double value, byte byPercent, byte bottom, byte* result);
    /// <summary>
    /// op is a span, while v1 and v2 are doubles.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_pivot_value_filter(long handle, int sheet, int index, byte* fieldPtr, UIntPtr fieldLen, int dataField, byte* opPtr, UIntPtr opLen, double v1, double v2, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_print_area(long handle, int sheet, byte* areaPtr, UIntPtr areaLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_black_and_white(long handle, int sheet, byte on);
    /// <summary>
    /// The two flags are horizontal then vertical, both bytes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_centered(long handle, int sheet, byte horizontal, byte vertical);
    /// <summary>
    /// mode is an int, read back through calteto_print_comments.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_comments(long handle, int sheet, int mode);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_draft(long handle, int sheet, byte on);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_errors(long handle, int sheet, int mode);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_gridlines(long handle, int sheet, byte on);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_headings(long handle, int sheet, byte on);
    /// <summary>
    /// dpi is an int, read back through calteto_print_resolution.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_print_resolution(long handle, int sheet, int dpi);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_print_title_columns(long handle, int sheet, byte* colsPtr, UIntPtr colsLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_print_title_rows(long handle, int sheet, byte* rowsPtr, UIntPtr rowsLen);
    /// <summary>
    /// styleId is an int from calteto_intern_style.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_range_style(long handle, int sheet, int r1, int c1, int r2, int c2, int styleId);
    /// <summary>
    /// A runs JSON span sets rich text for a single cell.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_rich_text(long handle, int sheet, int row, int col, byte* runsJsonPtr, UIntPtr runsJsonLen);
    /// <summary>
    /// Rows mirror calteto_set_col_group_collapsed: first, last, then the collapsed byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_row_group_collapsed(long handle, int sheet, int first, int last, byte collapsed);
    /// <summary>
    /// height is a double, the same type calteto_row_height writes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_row_height(long handle, int sheet, int row, double height);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_row_hidden(long handle, int sheet, int row, byte hidden);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_row_style(long handle, int sheet, int row, int styleId);
    /// <summary>
    /// level is an int applied from first to last, the same shape as
    /// calteto_set_cols_outline_level.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_rows_outline_level(long handle, int sheet, int first, int last, int level);
    /// <summary>
    /// row and col are followed by a one-byte answer. calteto_scroll_position returns a buffer
    /// instead.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_scroll_position(long handle, int sheet, int row, int col, byte* result);
    /// <summary>
    /// The shape setters take sheet and index. Colours and text travel as spans, flips as two
    /// bytes, and rotation as a double.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_alt_text(long handle, int sheet, int index, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_fill_color(long handle, int sheet, int index, byte* hexPtr, UIntPtr hexLen);
    /// <summary>
    /// flipH comes before flipV, both bytes, and there are no pointers, so this is not unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_shape_flip(long handle, int sheet, int index, byte flipH, byte flipV);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_hyperlink(long handle, int sheet, int index, byte* urlPtr, UIntPtr urlLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_line_color(long handle, int sheet, int index, byte* hexPtr, UIntPtr hexLen);
    /// <summary>
    /// The name setter answers through a byte, while most other shape setters return only a status.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_name(long handle, int sheet, int index, byte* namePtr, UIntPtr nameLen, byte* result);
    /// <summary>
    /// degrees is a double, read back by calteto_shape_rotation.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_shape_rotation(long handle, int sheet, int index, double degrees);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_style_xml(long handle, int sheet, int index, byte* xmlPtr, UIntPtr xmlLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_shape_text(long handle, int sheet, int index, byte* textPtr, UIntPtr textLen);
    /// <summary>
    /// The data and format spans set the background. calteto_clear_sheet_background removes it.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_background(long handle, int sheet, byte* dataPtr, UIntPtr dataLen, byte* formatPtr, UIntPtr formatLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_sheet_different_first(long handle, int sheet, byte on);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_sheet_different_odd_even(long handle, int sheet, byte on);
    /// <summary>
    /// dy is a double, read back by calteto_sheet_dy_descent.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_sheet_dy_descent(long handle, int sheet, double dy);
    /// <summary>
    /// Each header and footer setter takes one text span. The plain, first-page and even-page forms
    /// are separate calls.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_even_footer(long handle, int sheet, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_even_header(long handle, int sheet, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_first_footer(long handle, int sheet, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_first_header(long handle, int sheet, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_footer(long handle, int sheet, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_header(long handle, int sheet, byte* textPtr, UIntPtr textLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_sheet_right_to_left(long handle, int sheet, byte rightToLeft);
    /// <summary>
    /// Tab colour is set either as an ARGB hex span or as a token span, through two separate calls.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_tab_color(long handle, int sheet, byte* argbHexPtr, UIntPtr argbHexLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_tab_color_token(long handle, int sheet, byte* tokenPtr, UIntPtr tokenLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sheet_view_type(long handle, int sheet, byte* viewPtr, UIntPtr viewLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_sheet_visibility(long handle, int sheet, byte hidden, byte veryHidden);
    /// <summary>
    /// percent is an int, read back by calteto_sheet_zoom.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_sheet_zoom(long handle, int sheet, int percent);
    /// <summary>
    /// The show flags are one byte each, set per sheet.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_show_formulas(long handle, int sheet, byte on);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_show_gridlines(long handle, int sheet, byte on);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_show_row_col_headers(long handle, int sheet, byte on);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_show_zeros(long handle, int sheet, byte on);
    /// <summary>
    /// Slicers are addressed by name span, not index. The values span follows the name.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_slicer_selection(long handle, byte* namePtr, UIntPtr nameLen, byte* valuesPtr, UIntPtr valuesLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_slicer_style(long handle, byte* namePtr, UIntPtr nameLen, byte* stylePtr, UIntPtr styleLen, byte* result);
    /// <summary>
    /// id is an int, and the answer is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_source_sheet_id(long handle, int sheet, int id, byte* result);
    /// <summary>
    /// group is an int index, followed by the style JSON span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_sparkline_style(long handle, int sheet, int group, byte* styleJsonPtr, UIntPtr styleJsonLen, byte* result);
    /// <summary>
    /// splitRow and splitCol are ints. calteto_split_panes reads them back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_split_panes(long handle, int sheet, int splitRow, int splitCol);
    /// <summary>
    /// below and right are single byte flags, read back by calteto_summary_below and
    /// calteto_summary_right.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_summary_below(long handle, int sheet, byte below);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_summary_right(long handle, int sheet, byte right);
    /// <summary>
    /// Five spans come in order: table name, column name, function, label, formula. That is ten
    /// pointer and length arguments before the byte answer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_table_column_totals(long handle, int sheet, byte* tableNamePtr, UIntPtr tableNameLen, byte* columnNamePtr, UIntPtr columnNameLen, byte* functionPtr, UIntPtr functionLen, byte* labelPtr, UIntPtr labelLen, byte* formulaPtr, UIntPtr formulaLen, byte* result);
    /// <summary>
    /// shown is a byte flag after the table name span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_table_header_row(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte shown, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_table_style(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* styleJsonPtr, UIntPtr styleJsonLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_table_totals_row(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte shown, byte* result);
    /// <summary>
    /// The colors, major and minor spans come in that order.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_theme(long handle, byte* colorsPtr, UIntPtr colorsLen, byte* majorPtr, UIntPtr majorLen, byte* minorPtr, UIntPtr minorLen);
    /// <summary>
    /// The id span comes first, then the resolved byte flag.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_threaded_comment_resolved(long handle, int sheet, byte* idPtr, UIntPtr idLen, byte resolved, byte* result);
    /// <summary>
    /// startSerial and endSerial are doubles. calteto_timeline_range_bound reads either bound back
    /// one at a time.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_timeline_range(long handle, byte* namePtr, UIntPtr nameLen, double startSerial, double endSerial, byte* result);
    /// <summary>
    /// Three parallel arrays each carry their own length: tags as bytes, numbers as doubles,
    /// strings as bytes. All three pointers must be pinned at once, for example with stacked fixed
    /// statements, until the call returns.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_values(long handle, int sheet, int r1, int c1, int r2, int c2, byte* tagsPtr, UIntPtr tagsLen, double* numsPtr, UIntPtr numsLen, byte* strsPtr, UIntPtr strsLen);
    /// <summary>
    /// lockStructure and lockWindows are byte flags, as in calteto_protect_workbook.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_set_workbook_protection(long handle, byte lockStructure, byte lockWindows);
    /// <summary>
    /// The password and user name spans come first, then the readOnlyRecommended byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_set_write_protection(long handle, byte* passwordPtr, UIntPtr passwordLen, byte* userNamePtr, UIntPtr userNameLen, byte readOnlyRecommended);
    /// <summary>
    /// The shape getters mirror the setters: most return buffers, the rotation is a double, and the
    /// text-box check is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_alt_text(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_anchor(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_fill_color(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_flip(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_hyperlink(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_is_text_box(long handle, int sheet, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_line_color(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_name(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// Rotation comes back as a double, matching calteto_set_shape_rotation.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_rotation(long handle, int sheet, int index, double* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_style_xml(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_text(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_shape_type(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// Background data and format come back as two separate buffers.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_background(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_background_format(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The sheet count is an int.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_count(long handle, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_different_first(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_different_odd_even(long handle, int sheet, byte* result);
    /// <summary>
    /// dy descent is a double in both directions.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_dy_descent(long handle, int sheet, double* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_even_footer(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_even_header(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_first_footer(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_first_header(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_footer(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The format defaults come back as one buffer for the sheet.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_format_defaults(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_header(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// This looks up an int index from a name span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_index(long handle, byte* namePtr, UIntPtr nameLen, int* result);
    /// <summary>
    /// This takes a long id, the kind calteto_sheet_runtime_id writes, and turns it back into an
    /// int index.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_index_of_runtime_id(long handle, long id, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_name(long handle, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_page_count(long handle, int sheet, int* result);
    /// <summary>
    /// The protection settings come back as a buffer, while calteto_sheet_protection_has_password
    /// answers with a single byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_protection(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_protection_has_password(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_right_to_left(long handle, int sheet, byte* result);
    /// <summary>
    /// The runtime id is a long, wider than the int index, and is written through a long pointer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_runtime_id(long handle, int sheet, long* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_tab_color(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_tab_color_token(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_type(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_unique_id(long handle, int sheet, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_view_type(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// Visibility comes back as an int, while calteto_set_sheet_visibility takes two byte flags.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_visibility(long handle, int sheet, int* result);
    /// <summary>
    /// Zoom is an int, matching calteto_set_sheet_zoom.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sheet_zoom(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_show_formulas(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_show_gridlines(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_show_row_col_headers(long handle, int sheet, byte* result);
    /// <summary>
    /// index selects a scenario, and the answer is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_show_scenario(long handle, int sheet, int index, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_show_zeros(long handle, int sheet, byte* result);
    /// <summary>
    /// The private key and certificate are two spans pinned for the call. The signed bytes come
    /// back in a CaltetoBuf.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sign_save_bytes(long handle, byte* privateKeyPtr, UIntPtr privateKeyLen, byte* certificatePtr, UIntPtr certificateLen, CaltetoBuf* result);
    /// <summary>
    /// Signatures come back together in one buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_signatures(long handle, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_slicer_count(long handle, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_slicer_selection(long handle, byte* namePtr, UIntPtr nameLen, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_slicers_json(long handle, CaltetoBuf* result);
    /// <summary>
    /// The count is an int, and calteto_smart_arts_json returns the entries for the same sheet as
    /// JSON.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_smart_art_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_smart_arts_json(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// keysPtr is an int array that must be pinned, and caseSensitive is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sort(long handle, int sheet, int r1, int c1, int r2, int c2, int* keysPtr, UIntPtr keysLen, byte caseSensitive);
    /// <summary>
    /// The keys JSON span comes first, then the caseSensitive and byColumns bytes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sort_ex(long handle, int sheet, int r1, int c1, int r2, int c2, byte* keysJsonPtr, UIntPtr keysJsonLen, byte caseSensitive, byte byColumns);
    /// <summary>
    /// sortColIndex is an int and the colours travel as a span. cellColor and hasHeader are bytes
    /// placed last.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sort_range_by_color(long handle, int sheet, int r1, int c1, int r2, int c2, int sortColIndex, byte* colorsPtr, UIntPtr colorsLen, byte cellColor, byte hasHeader);
    /// <summary>
    /// The source sheet id is an int, set through calteto_set_source_sheet_id.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_source_sheet_id(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sparkline_group_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_sparkline_group_info(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// The spill range for one cell comes back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_spill_range(long handle, int sheet, int row, int col, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_split_panes(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// The numberFormat span comes first, then the bold and italic bytes. An int comes back through
    /// result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_stream_add_style(long handle, byte* numberFormatPtr, UIntPtr numberFormatLen, byte bold, byte italic, int* result);
    /// <summary>
    /// The streaming calls take the long that calteto_stream_create writes.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_stream_close(long handle);
    /// <summary>
    /// The stream is created from a path span, and its long handle comes back through result.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_stream_create(byte* pathPtr, UIntPtr pathLen, long* result);
    /// <summary>
    /// Finish and close each take only the handle and return a status.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_stream_finish(long handle);
    /// <summary>
    /// A sheet is started with a name span.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_stream_start_sheet(long handle, byte* namePtr, UIntPtr nameLen);
    /// <summary>
    /// One row uses three arrays: meta ints, number doubles and string bytes, each with its own
    /// length. cellCount is a separate int. All three arrays must be pinned at once.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_stream_write_row(long handle, int row, int* metaPtr, UIntPtr metaLen, double* numbersPtr, UIntPtr numbersLen, byte* stringsPtr, UIntPtr stringsLen, int cellCount);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_summary_below(long handle, int sheet, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_summary_right(long handle, int sheet, byte* result);
    /// <summary>
    /// Table columns, info, name and range are each read by int index into separate buffers.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_table_columns(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// The table count is an int for the given sheet.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_table_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_table_info(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_table_name(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_table_range(long handle, int sheet, int index, CaltetoBuf* result);
    /// <summary>
    /// r1, col and r2 give the rows of a single column, and destRow and destCol give the output
    /// corner. The delimiters travel as a span and consecutiveAsOne is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_text_to_columns(long handle, int sheet, int r1, int col, int r2, int destRow, int destCol, byte* delimitersPtr, UIntPtr delimitersLen, byte consecutiveAsOne, int* result);
    /// <summary>
    /// Theme colours and theme fonts come back as separate buffers, while calteto_set_theme sets
    /// them from three spans.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_theme_colors(long handle, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_theme_fonts(long handle, CaltetoBuf* result);
    /// <summary>
    /// The threaded comments for one cell come back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_threaded_comments(long handle, int sheet, int row, int col, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_timeline_count(long handle, int* result);
    /// <summary>
    /// start is a byte selector, and the bound comes back as a double.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_timeline_range_bound(long handle, byte* namePtr, UIntPtr nameLen, byte start, double* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_timelines_json(long handle, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_ungroup_shapes(long handle, int sheet, int index, byte* result);
    /// <summary>
    /// This takes the same rectangle as calteto_merge_region.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_unmerge_region(long handle, int sheet, int r1, int c1, int r2, int c2);
    /// <summary>
    /// The plain unprotect takes no password. The verify form takes one and answers with a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_unprotect_sheet(long handle, int sheet);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_unprotect_sheet_verify(long handle, int sheet, byte* passwordPtr, UIntPtr passwordLen, byte* result);
    /// <summary>
    /// Workbook unprotect takes a password span and answers with a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_unprotect_workbook(long handle, byte* passwordPtr, UIntPtr passwordLen, byte* result);
    /// <summary>
    /// Chart updates take a JSON span. The chart sheet form drops the sheet argument.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_update_chart(long handle, int sheet, int index, byte* jsonPtr, UIntPtr jsonLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_update_chart_sheet_chart(long handle, int index, byte* jsonPtr, UIntPtr jsonLen);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_update_form_control(long handle, int sheet, int index, byte* jsonPtr, UIntPtr jsonLen, byte* result);
    /// <summary>
    /// styleId is an int, and the answer is a byte.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_update_named_style(long handle, byte* namePtr, UIntPtr nameLen, int styleId, byte* result);
    /// <summary>
    /// The used range comes back as a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_used_range(long handle, int sheet, CaltetoBuf* result);
    /// <summary>
    /// Validations are read one at a time by int index against the count from
    /// calteto_validation_count.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_validation_at(long handle, int sheet, int index, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_validation_count(long handle, int sheet, int* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_vba_modules_json(long handle, CaltetoBuf* result);
    /// <summary>
    /// The verify calls answer through a byte and take the password as a span pinned only for the
    /// call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_verify_protected_range_password(long handle, int sheet, byte* namePtr, UIntPtr nameLen, byte* passwordPtr, UIntPtr passwordLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_verify_sheet_protection_password(long handle, int sheet, byte* passwordPtr, UIntPtr passwordLen, byte* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_verify_write_password(long handle, byte* passwordPtr, UIntPtr passwordLen, byte* result);
    /// <summary>
    /// No handle is passed, and the version text comes back in a buffer.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_version(CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_write_protection(long handle, CaltetoBuf* result);
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_xml_maps_json(long handle, CaltetoBuf* result);
    /// <summary>
    /// callback is a Cdecl unmanaged function pointer that takes IntPtr, long, int, two byte
    /// pointer and length pairs, and an IntPtr, and returns int. Its target must be a static method
    /// with UnmanagedCallersOnly, whose address never moves. If userData carries a GCHandle, that
    /// handle must stay allocated for as long as the callback may run.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_udf_install(long handle, delegate* unmanaged[Cdecl]<IntPtr, long, int, byte*, UIntPtr, byte*, UIntPtr, IntPtr, int> callback, IntPtr userData);
    /// <summary>
    /// kind takes UdfKindNumeric or UdfKindTyped. The name is a byte pointer and length like every
    /// other span in this class.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_udf_register_name(long handle, byte* name, UIntPtr nameLen, int kind);
    /// <summary>
    /// This takes only the handle and returns a status, so it is not unsafe.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern int calteto_udf_unregister_names(long handle);
    /// <summary>
    /// No workbook handle is passed: result is an IntPtr, and the bytes to store travel as a span
    /// pinned for the call.
    /// </summary>
    [DllImport("calteto", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] private static extern unsafe int calteto_udf_set_result(IntPtr result, byte* ptr, UIntPtr len);
}
