using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

/// <summary>
/// One row of a worksheet — a live view: every read and write goes straight
/// through to the open workbook. Obtained from
/// <see cref="RowCollection.this"/>.
/// </summary>
public sealed class Row
{
    private readonly Sheet _sheet;

    internal Row(Sheet sheet, int index)
    {
        // The index is checked before it is stored, so a Row never exists outside the grid. The
        // native calls below rely on this and do not check again.
        Grid.CheckRow(index, "row");
        _sheet = sheet;
        Index = index;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>The 0-based row index.</summary>
    public int Index { get; }

    /// <summary>The height in points.</summary>
    public double Height
    {
        get => CaltetoNative.RowHeight(H, _sheet.Index, Index);
        set => CaltetoNative.SetRowHeight(H, _sheet.Index, Index, value);
    }

    /// <summary>Whether the row declares a custom height.</summary>
    public bool IsHeightCustom =>
        CaltetoNative.IsRowHeightCustom(H, _sheet.Index, Index);

    /// <summary>Hidden rows.</summary>
    public bool Hidden
    {
        get => CaltetoNative.IsRowHidden(H, _sheet.Index, Index);
        set => CaltetoNative.SetRowHidden(H, _sheet.Index, Index, value);
    }

    /// <summary>The whole-row style; null when the row's style index is 0.</summary>
    public CellStyle? Style
    {
        get => StyleOf(H, CaltetoNative.RowStyleId(H, _sheet.Index, Index));
        set => CaltetoNative.SetRowStyle(
            H, _sheet.Index, Index, InternStyle(H, value));
    }

    /// <summary>The raw cellXfs index the row carries; 0 when it uses
    /// the workbook default.</summary>
    public int StyleId => CaltetoNative.RowStyleId(H, _sheet.Index, Index);

    /// <summary>The outline level of the row; 0 outside a group.</summary>
    public int OutlineLevel =>
        CaltetoNative.RowOutlineLevel(H, _sheet.Index, Index);

    /// <summary>
    /// Sizes the row to fit its cells.
    /// </summary>
    public void AutoFit() => CaltetoNative.AutoFitRow(
        H, _sheet.Index, Index);

    /// <summary>
    /// Style index 0 means the workbook default. It maps to null with no native lookup. Column uses
    /// this same helper.
    /// </summary>
    internal static CellStyle? StyleOf(NativeHandle h, int id) =>
        id == 0 ? null : CellStyle.FromJson(CaltetoNative.ResolveStyle(h, id));

    /// <summary>
    /// This is the reverse of StyleOf. A null style is written as 0, so setting Style to null reads
    /// back as null with StyleId 0. Otherwise the native call returns the cellXfs index for the
    /// style's JSON.
    /// </summary>
    internal static int InternStyle(NativeHandle h, CellStyle? style) =>
        style is null ? 0 : CaltetoNative.InternStyle(h, style.ToJson());
}
