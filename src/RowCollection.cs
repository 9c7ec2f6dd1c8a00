using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>
/// Indexed access to the rows of one worksheet. Obtained from
/// <see cref="Sheet.Rows"/>.
/// </summary>
public sealed class RowCollection
{
    private readonly Sheet _sheet;

    internal RowCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    private int S => _sheet.Index;

    /// <summary>Returns the row at 0-based <paramref name="index"/>; an
    /// index outside the grid is rejected.</summary>
    public Row this[int index] => new(_sheet, index);

    /// <summary>
    /// Inserts <paramref name="count"/> empty rows before the 0-based
    /// <paramref name="index"/>.
    /// </summary>
    public void Insert(int index, int count = 1)
    {
        // Negative values throw here. A count of 0 and indexes past the grid are passed through to
        // the native call unchanged.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        CaltetoNative.InsertRows(H, S, index, count);
    }

    /// <summary>
    /// Deletes <paramref name="count"/> rows starting at the 0-based
    /// <paramref name="index"/>.
    /// </summary>
    public void Delete(int index, int count = 1)
    {
        // This has the same rule as Insert: only negative index or count values are rejected here.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        CaltetoNative.DeleteRows(H, S, index, count);
    }

    /// <summary>The default row height in points.</summary>
    public double DefaultHeight
    {
        // SheetFormatDefaults returns [0] default row height, [1] custom-height flag, [2] default
        // column width and [3] base column width. ColumnCollection reads the same array.
        get => CaltetoNative.SheetFormatDefaults(H, S)[0];
        set => CaltetoNative.SetDefaultRowHeight(H, S, value);
    }

    /// <summary>Whether the sheet declares a custom default row
    /// height.</summary>
    public bool IsDefaultHeightCustom
    {
        // Any nonzero value in the flag slot counts as true.
        get => CaltetoNative.SheetFormatDefaults(H, S)[1] != 0;
        set => CaltetoNative.SetDefaultRowHeightCustom(H, S, value);
    }

    /// <summary>
    /// The sheet's dyDescent value.
    /// </summary>
    public double DyDescent
    {
        get => CaltetoNative.SheetDyDescent(H, S);
        set => CaltetoNative.SetSheetDyDescent(H, S, value);
    }

    /// <summary>Whether group summaries sit below the detail rows.</summary>
    public bool SummaryBelow
    {
        get => CaltetoNative.SummaryBelow(H, S);
        set => CaltetoNative.SetSummaryBelow(H, S, value);
    }

    /// <summary>
    /// Groups the 0-based inclusive row range at outline level 1.
    /// </summary>
    public void Group(int first, int last) =>
        SetOutlineLevel(first, last, 1);

    /// <summary>
    /// Sets the outline level of the 0-based inclusive row range; 0 clears.
    /// </summary>
    public void SetOutlineLevel(int first, int last, int level) =>
        CaltetoNative.SetRowsOutlineLevel(H, S, first, last, level);

    /// <summary>
    /// Collapses or expands the group on the 0-based inclusive row range.
    /// </summary>
    public void SetGroupCollapsed(int first, int last, bool collapsed) =>
        CaltetoNative.SetRowGroupCollapsed(H, S, first, last, collapsed);

    /// <summary>Every row index carrying formatting, ascending.</summary>
    public int[] GetFormattedIndexes() => CaltetoNative.FormattedRows(H, S);
}
