using System;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// One corner of a <see cref="DrawingAnchor"/>: a cell and the offset inside it.
/// </summary>
/// <param name="Row">Zero-based row of the cell the corner sits in.</param>
/// <param name="Column">Zero-based column of the cell the corner sits in.</param>
/// <param name="RowOffset">Vertical offset into that cell, in EMUs.</param>
/// <param name="ColumnOffset">Horizontal offset into that cell, in EMUs.</param>
public readonly record struct AnchorPoint(
    int Row,
    int Column,
    int RowOffset = 0,
    int ColumnOffset = 0);

/// <summary>
/// Where a drawing object sits on its sheet: a rectangle spanning one or more
/// cells, in the two-cell anchor form every spreadsheet reader understands.
/// </summary>
/// <remarks>
/// <para>The bottom-right corner is exclusive — "B2:D5" is rows 1..4 and
/// columns 1..3 — which is what <see cref="Cover(int,int,int,int)"/> produces
/// from an inclusive range and what <see cref="ToA1"/> reads back.</para>
/// <para>A corner carries an in-cell offset in EMUs, so an anchor can start or
/// end part-way through a cell. <see cref="Cover(int,int,int,int)"/> leaves
/// both offsets at zero; hand-written anchors built from the long-form
/// constructor usually leave them at zero too.</para>
/// </remarks>
public sealed record DrawingAnchor
{
    /// <summary>Anchors <paramref name="from"/>..<paramref name="to"/> cell to cell. <paramref name="to"/> is exclusive.</summary>
    /// <exception cref="ArgumentException">A corner lies outside the grid, or the bottom-right corner lies above or left of the top-left one.</exception>
    public DrawingAnchor(AnchorPoint from, AnchorPoint to)
    {
        // Each corner is checked against its own limit, and the limit is chosen by the name passed
        // in, so the second call must pass "to".
        Check(from, nameof(from));
        Check(to, nameof(to));

        // Equal rows or columns pass, so an anchor can be zero cells tall or wide. ToA1 returns
        // null for such an anchor.
        if (to.Row < from.Row || to.Column < from.Column)
        {
            throw new ArgumentException(
                "the bottom-right corner lies above or left of the top-left corner", nameof(to));
        }

        From = from;
        To = to;
    }

    /// <summary>Convenience form: <paramref name="toRow"/> and <paramref name="toColumn"/> are exclusive.</summary>
    public DrawingAnchor(int fromRow, int fromColumn, int toRow, int toColumn)
        : this(new AnchorPoint(fromRow, fromColumn), new AnchorPoint(toRow, toColumn))
    {
    }

    /// <summary>The top-left corner the object is anchored at.</summary>
    public AnchorPoint From { get; }

    /// <summary>The opposite, exclusive bottom-right corner.</summary>
    public AnchorPoint To { get; }

    /// <summary>
    /// The rectangle covering the inclusive range (<paramref name="firstRow"/>,
    /// <paramref name="firstColumn"/>)..(<paramref name="lastRow"/>,
    /// <paramref name="lastColumn"/>). No in-cell offsets.
    /// </summary>
    public static DrawingAnchor Cover(int firstRow, int firstColumn, int lastRow, int lastColumn) =>
        new(firstRow, firstColumn, lastRow + 1, lastColumn + 1);

    /// <summary>The rectangle covering the A1 range or single cell <paramref name="a1"/>; no in-cell offsets.</summary>
    /// <exception cref="ArgumentException">The range runs off the grid or is backwards.</exception>
    public static DrawingAnchor Cover(string a1)
    {
        ArgumentNullException.ThrowIfNull(a1);
        var range = A1.ParseRange(a1);
        // The four values are the inclusive first row, first column, last row and last column,
        // which the int overload turns into an exclusive corner.
        return Cover(range[0], range[1], range[2], range[3]);
    }

    /// <summary>The rectangle covering <paramref name="range"/>; no in-cell offsets.</summary>
    public static DrawingAnchor Cover(CellRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        return Cover(range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn);
    }

    /// <summary>Anchors an object over the A1 range or single cell <paramref name="a1"/>.</summary>
    public static implicit operator DrawingAnchor(string a1) => Cover(a1);

    /// <summary>Anchors an object over <paramref name="range"/>.</summary>
    public static implicit operator DrawingAnchor(CellRange range) => Cover(range);

    /// <summary>
    /// The anchor back in A1 form — "B2", or "B2:D5" over a multi-cell
    /// rectangle — or <see langword="null"/> when a corner has an in-cell
    /// offset or the rectangle spans no whole cell.
    /// </summary>
    public string? ToA1()
    {
        // An offset has no A1 form, so the method returns null rather than drop it. An empty
        // rectangle has no last cell to name.
        if (From.RowOffset != 0 || From.ColumnOffset != 0 || To.RowOffset != 0 || To.ColumnOffset != 0 ||
            To.Row == From.Row || To.Column == From.Column)
        {
            return null;
        }

        var first = A1.ColumnName(From.Column) + (From.Row + 1);
        // From (1,1) and To (5,4) give "B2" and column 3, row 5, which is "D5".
        var last = A1.ColumnName(To.Column - 1) + To.Row; // To is exclusive.
        // A single cell such as From (1,1), To (2,2) writes "B2" once, not "B2:B2".
        return first == last ? first : first + ":" + last;
    }

    /// <summary>The anchor as A1 text ("B2:D5") when it spans whole cells, both corners written out otherwise.</summary>
    public override string ToString() => ToA1() ?? $"{From} - {To}";

    /// <summary>
    /// Rejects negative values first, then checks that the corner lies on the grid.
    /// </summary>
    private static void Check(AnchorPoint p, string name)
    {
        if (p.Row < 0 || p.Column < 0 || p.RowOffset < 0 || p.ColumnOffset < 0)
        {
            throw new ArgumentException(
                $"an anchor corner cannot have a negative row, column or offset: {p}", name);
        }

        // The exclusive corner may sit one past the last row or column. With 1048576 rows, "from"
        // can be at most 1048575 and "to" at most 1048576.
        var maxRow = name == "to" ? Grid.MaxRows : Grid.MaxRows - 1;
        var maxColumn = name == "to" ? Grid.MaxColumns : Grid.MaxColumns - 1;
        if (p.Row > maxRow || p.Column > maxColumn)
        {
            throw new ArgumentException($"an anchor corner is outside the grid: {p}", name);
        }
    }
}
