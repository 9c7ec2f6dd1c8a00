using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

/// <summary>
/// One column of a worksheet — a live view: every read and write goes
/// straight through to the open workbook. Obtained from
/// <see cref="ColumnCollection.this"/>.
/// </summary>
public sealed class Column
{
    private readonly Sheet _sheet;

    internal Column(Sheet sheet, int index)
    {
        // The index is checked here once, as in Row, so the column members below do not check it
        // again.
        Grid.CheckColumn(index, "column");
        _sheet = sheet;
        Index = index;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>The 0-based column index.</summary>
    public int Index { get; }

    /// <summary>The column letter (0 → "A", 25 → "Z", 26 → "AA").</summary>
    public string Name => A1.ColumnName(Index);

    /// <summary>The width in the format's character units.</summary>
    public double Width
    {
        get => CaltetoNative.ColWidth(H, _sheet.Index, Index);
        set => CaltetoNative.SetColWidth(H, _sheet.Index, Index, value);
    }

    /// <summary>Whether the column declares a custom width.</summary>
    public bool IsWidthCustom =>
        CaltetoNative.IsColWidthCustom(H, _sheet.Index, Index);

    /// <summary>Hidden columns.</summary>
    public bool Hidden
    {
        get => CaltetoNative.IsColHidden(H, _sheet.Index, Index);
        set => CaltetoNative.SetColHidden(H, _sheet.Index, Index, value);
    }

    /// <summary>The whole-column style; null when the column's style index
    /// is 0.</summary>
    public CellStyle? Style
    {
        // Column reuses Row's helpers, so rows and columns share the same mapping between 0 and
        // null.
        get => Row.StyleOf(
            H, CaltetoNative.ColStyleId(H, _sheet.Index, Index));
        set => CaltetoNative.SetColStyle(
            H, _sheet.Index, Index, Row.InternStyle(H, value));
    }

    /// <summary>The raw cellXfs index the column carries; 0 when it
    /// uses the workbook default.</summary>
    public int StyleId => CaltetoNative.ColStyleId(H, _sheet.Index, Index);

    /// <summary>
    /// Sizes the column to fit its cells.
    /// </summary>
    public void AutoFit() => CaltetoNative.AutoFitColumn(
        H, _sheet.Index, Index);
}
