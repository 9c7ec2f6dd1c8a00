using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>
/// Indexed access to the columns of one worksheet. Obtained from
/// <see cref="Sheet.Columns"/>.
/// </summary>
public sealed class ColumnCollection
{
    private readonly Sheet _sheet;

    internal ColumnCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    private int S => _sheet.Index;

    /// <summary>Returns the column at 0-based <paramref name="index"/>; an
    /// index outside the grid is rejected.</summary>
    public Column this[int index] => new(_sheet, index);

    /// <summary>
    /// Returns the column named in A1 letters; the name is trimmed before
    /// it is checked.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown when <paramref name="name"/>
    /// is not a column letter.</exception>
    public Column this[string name]
    {
        get
        {
            ArgumentNullException.ThrowIfNull(name);
            // The name is trimmed, so " AA " finds column 26. A negative result from BareColumn
            // means it is not a column letter. The error message quotes the untrimmed name.
            int index = A1.BareColumn(name.Trim());
            if (index < 0)
                throw new ArgumentException(
                    "not a column letter: '" + name + "'");
            // The Column constructor still checks the grid bounds. A well-formed letter past the
            // last column therefore throws there, not here.
            return new Column(_sheet, index);
        }
    }

    /// <summary>
    /// Inserts <paramref name="count"/> empty columns before the 0-based
    /// <paramref name="index"/>.
    /// </summary>
    public void Insert(int index, int count = 1)
    {
        // Negative values throw here. A count of 0 and indexes past the grid are passed through to
        // the native call unchanged.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        CaltetoNative.InsertCols(H, S, index, count);
    }

    /// <summary>
    /// Deletes <paramref name="count"/> columns starting at the 0-based
    /// <paramref name="index"/>.
    /// </summary>
    public void Delete(int index, int count = 1)
    {
        // This has the same rule as Insert: only negative index or count values are rejected here.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        CaltetoNative.DeleteCols(H, S, index, count);
    }

    /// <summary>The default column width in character units.</summary>
    public double DefaultWidth
    {
        // Slot [2] of the shared defaults array holds the default column width.
        get => CaltetoNative.SheetFormatDefaults(H, S)[2];
        set => CaltetoNative.SetDefaultColWidth(H, S, value);
    }

    /// <summary>The base column width in characters.</summary>
    public int BaseWidth
    {
        // The base width comes back as a double, and the cast truncates toward zero. For example,
        // 8.9 reads as 8.
        get => (int)CaltetoNative.SheetFormatDefaults(H, S)[3];
        set => CaltetoNative.SetBaseColWidth(H, S, value);
    }

    /// <summary>Whether group summaries sit right of the detail
    /// columns.</summary>
    public bool SummaryRight
    {
        get => CaltetoNative.SummaryRight(H, S);
        set => CaltetoNative.SetSummaryRight(H, S, value);
    }

    /// <summary>Groups the 0-based inclusive column range at outline
    /// level 1.</summary>
    public void Group(int first, int last) =>
        SetOutlineLevel(first, last, 1);

    /// <summary>
    /// Sets the outline level of the 0-based inclusive column range; 0
    /// clears.
    /// </summary>
    public void SetOutlineLevel(int first, int last, int level) =>
        CaltetoNative.SetColsOutlineLevel(H, S, first, last, level);

    /// <summary>
    /// Collapses or expands the group on the 0-based inclusive column range.
    /// </summary>
    public void SetGroupCollapsed(int first, int last, bool collapsed) =>
        CaltetoNative.SetColGroupCollapsed(H, S, first, last, collapsed);

    /// <summary>Every column index carrying formatting, ascending.</summary>
    public int[] GetFormattedIndexes() => CaltetoNative.FormattedCols(H, S);
}
