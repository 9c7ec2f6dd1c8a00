// A stand-in for the native calteto engine: tables (ListObjects) of a sheet, their header and totals rows.
//
// Helpers for other areas:
//   ListObject.Find(book, name)   a table anywhere in the workbook by name (case-insensitive) with its sheet, or null
//   table.DataRows                the first and last data row (header and totals rows left out)
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calteto.Engine;

/// <summary>A column of a table and its totals-row settings.</summary>
public sealed class ListColumn
{
    public string Name { get; set; } = "";
    /// <summary>none sum min max average count countNums stdDev var custom, or null.</summary>
    public string? TotalsRowFunction { get; set; }
    public string? TotalsRowLabel { get; set; }
    /// <summary>The formula of a custom total, without '='.</summary>
    public string? TotalsRowFormula { get; set; }
}

/// <summary>A table over R1..R2 × C1..C2 (header and totals rows included).</summary>
public sealed class ListObject
{
    public string Name { get; set; } = "";
    public int R1 { get; set; }
    public int C1 { get; set; }
    public int R2 { get; set; }
    public int C2 { get; set; }
    public bool HeaderRow { get; set; } = true;
    public bool TotalsRow { get; set; }
    public JsonObject Style { get; set; } = new()
    {
        ["styleName"] = "TableStyleMedium2", ["showFirstColumn"] = false, ["showLastColumn"] = false,
        ["showRowStripes"] = true, ["showColumnStripes"] = false,
    };
    public List<ListColumn> Columns { get; set; } = [];

    public (int First, int Last) DataRows => (R1 + (HeaderRow ? 1 : 0), R2 - (TotalsRow ? 1 : 0));

    public bool Overlaps(int r1, int c1, int r2, int c2) => r1 <= R2 && r2 >= R1 && c1 <= C2 && c2 >= C1;

    public static (Sheet Sheet, ListObject Table)? Find(Book book, string name)
    {
        foreach (var sheet in book.Sheets)
            if (sheet.Tables.Find(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } table) return (sheet, table);
        return null;
    }

    public JsonObject Info() => new()
    {
        ["name"] = Name, ["firstRow"] = R1, ["firstColumn"] = C1, ["lastRow"] = R2, ["lastColumn"] = C2,
        ["headerRowCount"] = HeaderRow ? 1 : 0, ["totalsRowShown"] = TotalsRow, ["style"] = Style.DeepClone(),
        ["columns"] = new JsonArray(Columns.Select(c => (JsonNode)new JsonObject
        {
            ["name"] = c.Name, ["totalsRowFunction"] = c.TotalsRowFunction, ["totalsRowLabel"] = c.TotalsRowLabel,
            ["totalsRowFormula"] = c.TotalsRowFormula,
        }).ToArray()),
    };

    /// <summary>A column name not yet used in the table: the wanted one, else wanted2, wanted3, …</summary>
    public string UniqueColumn(string wanted)
    {
        var name = wanted;
        for (var n = 2; Columns.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++) name = wanted + n;
        return name;
    }

    /// <summary>Writes the column names into the header row (when shown).</summary>
    public void WriteHeader(Sheet sheet)
    {
        if (!HeaderRow) return;
        for (var i = 0; i < Columns.Count; i++) sheet.SetValue(R1, C1 + i, Value.Of(Columns[i].Name));
    }

    /// <summary>Writes the totals row (when shown): SUBTOTAL formulas over the data rows, custom formulas or labels; then recalculates.</summary>
    public void WriteTotals(Book book, Sheet sheet)
    {
        var (first, last) = DataRows;
        for (var i = 0; TotalsRow && i < Columns.Count; i++)
        {
            var column = Columns[i];
            int col = C1 + i;
            var code = column.TotalsRowFunction switch
            {
                "sum" => 109, "min" => 105, "max" => 104, "average" => 101, "count" => 103, "countNums" => 102,
                "stdDev" => 107, "var" => 110, _ => 0,
            };
            var formula = code > 0 ? $"SUBTOTAL({code},{Ref.Cell(first, col)}:{Ref.Cell(last, col)})"
                : column.TotalsRowFunction == "custom" ? column.TotalsRowFormula : null;
            sheet.SetValue(R2, col, column.TotalsRowLabel is { } label && formula is null ? Value.Of(label) : Value.Blank);
            if (formula is not null) sheet.Touch(R2, col).Formula = formula;
        }
        book.CellsChanged(sheet);
    }

    /// <summary>Clears the cells of one row of the table.</summary>
    public void ClearRow(Sheet sheet, int row)
    {
        for (var c = C1; c <= C2; c++) sheet.SetValue(row, c, Value.Blank);
    }

    static readonly Regex NameRx = new(@"^[A-Za-z_\\][A-Za-z0-9_.]*$");
    static readonly Regex CellRx = new(@"^[A-Za-z]{1,3}[0-9]+$");

    /// <summary>Fails with status 3 unless the name is a valid table name unused in the workbook.</summary>
    public static void CheckName(Book book, string? name)
    {
        if (name is null || !NameRx.IsMatch(name) || CellRx.IsMatch(name) || name.Length > 255)
            throw Fail.Api($"invalid table name '{name}': a letter or underscore first, then letters, digits, '_' or '.', and not a cell reference");
        if (Find(book, name) is not null) throw Fail.Api($"a table named '{name}' already exists");
    }

    /// <summary>Fails with status 3 when the rectangle overlaps another table of the sheet.</summary>
    public static void CheckFree(Sheet sheet, int r1, int c1, int r2, int c2, ListObject? self = null)
    {
        if (sheet.Tables.Find(t => t != self && t.Overlaps(r1, c1, r2, c2)) is { } other)
            throw Fail.Api($"the range overlaps table '{other.Name}'");
    }
}

public sealed partial class Sheet
{
    public List<ListObject> Tables { get; set; } = [];

    /// <summary>The table named <paramref name="name"/> (case-insensitive), or null.</summary>
    public ListObject? Table(string? name) => Tables.Find(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
