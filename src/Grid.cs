/*
 * Holds the worksheet size, 1,048,576 rows by 16,384 columns, and checks zero-based indexes
 * against it, putting the caller's label into the ArgumentOutOfRangeException message.
 */
namespace Calteto.Sheets;

/// <summary>The bounds of a worksheet's grid.</summary>
internal static class Grid
{
    internal const int MaxRows = 1048576;
    internal const int MaxColumns = 16384;

    internal static void CheckRow(int row, string what)
    {
        if (row < 0)
            throw new ArgumentOutOfRangeException(null, $"{what} must not be negative: {row}");
        // The last valid row is MaxRows - 1, so 1048576 itself is rejected.
        if (row >= MaxRows)
            throw new ArgumentOutOfRangeException(null, $"{what} {row} is past the last row of a worksheet ({MaxRows - 1})");
    }

    internal static void CheckColumn(int col, string what)
    {
        if (col < 0)
            throw new ArgumentOutOfRangeException(null, $"{what} must not be negative: {col}");
        if (col >= MaxColumns)
            throw new ArgumentOutOfRangeException(null, $"{what} {col} is past the last column of a worksheet ({MaxColumns - 1}, XFD)");
    }
}
