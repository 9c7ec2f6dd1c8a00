/*
 * Exercises tables, pivot tables, slicers and timelines against one shared five-row sales grid
 * built by Sales. Results are checked through Cells, which flattens a range to comma-joined text
 * so a whole output block compares as one string. Each test builds its own workbook, so no state
 * carries between tests. Within a test, though, each assert depends on the changes made before it,
 * so reordering steps changes the expected strings. Pivot checks read the cells after a Refresh or
 * a save.
 */
using System.Globalization;
using Calteto.Sheets.Charts;
using Calteto.Sheets.Drawing;
using Calteto.Sheets.Pivots;
using Calteto.Sheets.Tables;
using static Calteto.Sheets.Tests.WorkbookFileTests;

namespace Calteto.Sheets.Tests;

/// <summary>Tables, pivot tables, slicers and timelines (J51, J52, J53, J58).</summary>
public class TableTests
{
    /// <summary>Region, Product, Sales, Qty, Date over A1:E6.</summary>
    static Sheet Sales(Workbook workbook)
    {
        var sheet = workbook.Sheets[0];
        // Row 0 holds the headers and rows 1 to 5 the data, with dates stored as OLE Automation
        // serial numbers so pivots and timelines treat them as numbers. Sales add up to 105
        // (10+20+30+40+5), a total that many later asserts rely on.
        sheet["A1:E6"].SetValues(new object?[,]
        {
            { "Region", "Product", "Sales", "Qty", "Date" },
            { "North", "A", 10, 1, new DateTime(2024, 1, 15).ToOADate() },
            { "North", "B", 20, 2, new DateTime(2024, 2, 10).ToOADate() },
            { "South", "A", 30, 3, new DateTime(2024, 4, 5).ToOADate() },
            { "South", "B", 40, 4, new DateTime(2025, 1, 20).ToOADate() },
            { "East", "A", 5, 1, new DateTime(2025, 3, 3).ToOADate() },
        });
        return sheet;
    }

    /// <summary>The cells of a range, row-major, as comma-joined text.</summary>
    static string Cells(Sheet sheet, string range) => string.Join(",", sheet[range].GetValues().Cast<CellValue>().Select(v => v switch
    {
        CellValue.Number n => n.Value.ToString(CultureInfo.InvariantCulture),
        CellValue.Text t => t.Value,
        _ => "",
    }));

    /// <summary>
    /// Builds Orders over A1:C6 and checks, in turn, the totals row, resizing, auto-expansion, the
    /// naming and overlap rules, copying, and conversion back to a plain range.
    /// </summary>
    [Fact]
    public void TableWithTotalsStyleResizeAndAutoExpand()
    {
        using var workbook = new Workbook();
        var sheet = Sales(workbook);
        var table = sheet.Tables.Add("Orders", "A1:C6");
        // Column names are taken from the header row's text.
        Assert.Equal(["Region", "Product", "Sales"], table.Columns.Select(c => c.Name));
        table.ShowTotalsRow = true;
        table.Columns["Sales"].TotalsFunction = TotalsRowFunction.Sum;
        table.Columns[0].TotalsLabel = "Total";
        // C7 sums C2:C6 to 105, while B7 has no function and reads empty.
        Assert.Equal("Total,,105", Cells(sheet, "A7:C7"));
        // 109 is SUBTOTAL's code for a sum that skips hidden rows, so rows hidden by filters or
        // slicers drop out of the total.
        Assert.Equal("SUBTOTAL(109,C2:C6)", sheet[6, 2].Formula);
        table.Columns["Sales"].TotalsFunction = TotalsRowFunction.Var;
        // Var is the sample variance: the mean is 21, the squared deviations are 121+1+81+361+256
        // = 820, and dividing by 5-1 gives 205.
        Assert.Equal(CellValue.Of(205), sheet[6, 2].Value);
        table.Columns["Sales"].TotalsFunction = TotalsRowFunction.Sum;
        table.Style = new TableStyle("TableStyleLight9") { ShowColumnStripes = true };
        // TableStyle compares by value, so a fresh instance with the same settings is equal.
        Assert.Equal(new TableStyle("TableStyleLight9") { ShowColumnStripes = true }, table.Style);

        // Widening to column D and two rows deeper moves the totals row to the new last row, row
        // 8, and adds Qty from D1's header.
        table.Range = sheet["A1:D8"];
        Assert.Equal(["Region", "Product", "Sales", "Qty"], table.Columns.Select(c => c.Name));
        Assert.Equal("Total,,105,", Cells(sheet, "A8:D8"));
        table.ShowTotalsRow = false;
        // With the totals row off, a value typed in the row just under the table, or a header
        // typed in the column just beside it, grows the table and returns true. A cell far from
        // the table returns false and leaves it unchanged.
        Assert.True(sheet.Tables.AutoExpand(7, 0, "West"));
        Assert.True(sheet.Tables.AutoExpand(0, 4, "Date"));
        Assert.False(sheet.Tables.AutoExpand(20, 0, "x"));
        // Bounds are zero-based and inclusive: rows 0-7 and columns 0-4, which is A1:E8.
        Assert.Equal((0, 0, 7, 4), Bounds(table.Range));
        Assert.Equal("Date", table.Columns[4].Name);
        // G10 reads F1 so the next step can show the header created for the new column.
        sheet[9, 6].Formula = "=F1";
        // Typing in a data row beside the table adds a sixth column, and because F1 was empty its
        // header is generated as Column6.
        Assert.True(sheet.Tables.AutoExpand(1, 5, "x"));
        Assert.Equal("Column6", sheet[9, 6].GetValue<string>());

        // A single column name is refused for the two-column range G1:H2.
        Assert.Throws<ArgumentException>(() => sheet.Tables.Add("Other", "G1:H2", "OnlyOne"));
        // orders clashes with Orders even though the case differs.
        Assert.Throws<CaltetoException>(() => sheet.Tables.Add("orders", "G1:H2"));
        // B2:G3 overlaps Orders.
        Assert.Throws<CaltetoException>(() => sheet.Tables.Add("Overlap", "B2:G3"));
        // Custom cannot be set through TotalsFunction.
        Assert.Throws<ArgumentException>(() => table.Columns[0].TotalsFunction = TotalsRowFunction.Custom);
        // A2:E8 starts below the table's header row and is refused.
        Assert.Throws<ArgumentException>(() => table.Range = sheet["A2:E8"]);
        // The copied table is renamed Orders2 because Orders stays on the source sheet.
        Assert.Equal("Orders2", workbook.Sheets.AddCopy(sheet).Tables[0].Name);
        // ConvertToRange removes the table but keeps its cell values, and the detached table
        // object then throws on any change.
        table.ConvertToRange();
        Assert.Empty(sheet.Tables);
        Assert.Equal("Region", sheet["A1"].GetValue<string>());
        Assert.Throws<InvalidOperationException>(() => table.ShowHeaderRow = false);
    }

    /// <summary>
    /// Builds a pivot at H1 with Region rows, Product columns and two data fields and checks the
    /// block it writes. It then changes the layout, totals and fields, saves the workbook and
    /// reopens it.
    /// </summary>
    [Fact]
    public void PivotWithRowAndColumnFieldsAndTwoDataFields()
    {
        using var workbook = new Workbook();
        var sheet = Sales(workbook);
        var pivot = sheet.PivotTables.Add("ByRegion", "H1", "A1:E6");
        // Field lookup ignores case, so region finds Region.
        pivot.RowFields.Add("region");
        pivot.ColumnFields.Add("Product");
        pivot.DataFields.Add("Sales");
        // Qty is averaged under the caption Mean Qty, while Sales keeps the default caption Sum of
        // Sales.
        pivot.DataFields.Add("Qty", AggregateFunction.Average, "Mean Qty");
        // The returned 3 matches the number of distinct regions.
        Assert.Equal(3, pivot.Refresh());
        // Row 1 holds the column field caption and its items, each item spanning two cells because
        // there are two data fields. Row 2 holds the row caption and the data captions.
        Assert.Equal("Product,A,,B,,Grand Total,", Cells(sheet, "H1:N1"));
        Assert.Equal("Region,Sum of Sales,Mean Qty,Sum of Sales,Mean Qty,Sum of Sales,Mean Qty", Cells(sheet, "H2:N2"));
        // Items sort East, North, South. North has A: 10 and 1, B: 20 and 2, and a total of 30
        // with mean Qty (1+2)/2 = 1.5.
        Assert.Equal("North,10,1,20,2,30,1.5", Cells(sheet, "H4:N4"));
        // Grand totals: A is 10+30+5 = 45 with mean Qty 5/3, B is 20+40 = 60 with mean 3, and
        // overall 105 with mean 11/5 = 2.2.
        Assert.Equal("Grand Total,45,1.6666666666666667,60,3,105,2.2", Cells(sheet, "H6:N6"));
        Assert.Equal(ChartType.Column, sheet.Charts.AddPivotChart(0, ChartType.Column, "H10:L20").Type);

        pivot.Layout = PivotLayout.Tabular;
        pivot.ShowColumnGrandTotals = false;
        pivot.GrandTotalCaption = "All";
        // With Mean Qty removed and column grand totals off, row 6 shows A and B as shares of 105:
        // 45/105 and 60/105.
        pivot.DataFields.RemoveAt(1);
        pivot.DataFields[0].ShowDataAs = new PivotShowDataAs(PivotShowDataAsType.PercentOfTotal);
        pivot.Style = new PivotStyle("PivotStyleMedium9");
        // Date is added with a caption, moved ahead of Region and then removed, leaving Region as
        // the only row field.
        pivot.RowFields.Add("Date").Caption = "When";
        pivot.RowFields.Move(1, 0);
        Assert.Equal(["Date", "Region"], pivot.RowFields.Select(f => f.SourceName));
        pivot.RowFields.RemoveAt(0);
        var bytes = workbook.ToByteArray(WorkbookFormat.Xlsx);
        Assert.Equal("All,0.42857142857142855,0.5714285714285714", Cells(sheet, "H6:J6"));
        // RefreshedBy carries the library's name.
        Assert.Equal("Calteto", pivot.RefreshedBy);

        // The reopened pivot keeps its layout, style and source, and still refreshes to three
        // items.
        using var reopened = Workbook.Open(bytes, WorkbookFormat.Xlsx);
        var copy = reopened.Sheets[0].PivotTables["ByRegion"];
        Assert.Equal((PivotLayout.Tabular, "PivotStyleMedium9", "A1:E6"), (copy.Layout, copy.Style!.Name, copy.Source));
        Assert.Equal(3, copy.Refresh());

        // The failing cases are an empty name, a source on a missing sheet, a field absent from
        // the source, and Move on filter fields.
        Assert.Throws<ArgumentException>(() => sheet.PivotTables.Add("", "F1", "A1:C9"));
        Assert.Throws<CaltetoException>(() => sheet.PivotTables.Add("Bad", "F1", "Nowhere!A1:C9"));
        Assert.Throws<ArgumentException>(() => pivot.RowFields.Add("Nope"));
        Assert.Throws<NotSupportedException>(() => pivot.FilterFields.Move(0, 1));
    }

    /// <summary>
    /// Runs one pivot of Sales by Region through filters, sorting, show-as modes, calculated fields
    /// and items, and date and number grouping.
    /// </summary>
    [Fact]
    public void PivotFiltersSortGroupsAndCalculations()
    {
        using var workbook = new Workbook();
        var sheet = Sales(workbook);
        var pivot = sheet.PivotTables.Add("P", "H1", "A1:E6");
        pivot.RowFields.Add("Region");
        pivot.DataFields.Add("Sales");
        var region = pivot.Fields["Region"];
        // Rows refreshes the pivot and returns H2:I5 as item and value pairs, with blanks where
        // there are fewer rows.
        string Rows()
        {
            pivot.Refresh();
            return Cells(sheet, "H2:I5");
        }

        // Contains ignores case: North and South contain th but East does not, and the grand total
        // covers only the kept items, 30+70 = 100.
        region.LabelFilter = new PivotLabelFilter(PivotLabelFilterType.Contains, "TH");
        Assert.Equal("North,30,South,70,Grand Total,100,,", Rows());
        region.LabelFilter = null;
        // Between on data field 0 keeps only North's 30, since South's 70 and East's 5 fall
        // outside 20 to 50.
        region.ValueFilter = new PivotValueFilter(0, PivotValueFilterType.Between, 20, 50);
        Assert.Equal("North,30,Grand Total,30,,,,", Rows());
        region.ValueFilter = null;
        // Bottom 1 by data field 0 keeps the smallest item, East with 5.
        region.TopNFilter = new PivotTopNFilter(0, 1, Bottom: true);
        Assert.Equal("East,5,Grand Total,5,,,,", Rows());
        region.TopNFilter = null;
        // Sorting descending by label gives South, North, East.
        region.Sort = new PivotFieldSort(false);
        Assert.Equal("South,70,North,30,East,5,Grand Total,105", Rows());
        region.Sort = new PivotFieldSort(true, 0);
        region.VisibleItems = ["North", "South"];
        Assert.Equal(["North", "South"], region.VisibleItems);
        // The page field takes the top rows and pushes the table down, with Product and A in
        // H1:I1, a blank row, then headers on row 3. With only product A, North shows 10 and South
        // 30.
        pivot.FilterFields.Add("Product");
        pivot.Fields["Product"].PageItem = "A";
        pivot.Refresh();
        Assert.Equal("Product,A,,,Region,Sum of Sales,North,10,South,30", Cells(sheet, "H1:I5"));
        pivot.FilterFields.RemoveAt(0);
        // Null restores all items.
        region.VisibleItems = null;
        Assert.Null(region.VisibleItems);

        var sales = pivot.DataFields[0];
        // Shown sets the show-as mode for Sales, using Region as the base field and an optional
        // base item, then refreshes.
        string Shown(PivotShowDataAsType type, string? item = null)
        {
            sales.ShowDataAs = new PivotShowDataAs(type, "Region", item);
            return Rows();
        }
        pivot.ColumnFields.Add("Product");
        // Running totals run down Region within each column: A gives 5, 15, 45; B gives blank, 20,
        // 60; and the totals give 5, 35, 105. The grand total row stays blank.
        Shown(PivotShowDataAsType.RunningTotal);
        Assert.Equal("East,5,,5,North,15,20,35,South,45,60,105,Grand Total,,,", Cells(sheet, "H3:K6"));
        pivot.ColumnFields.RemoveAt(0);
        // Each region minus the previous one: North is 30-5 = 25 and South is 70-30 = 40, while
        // East has no predecessor and is blank.
        Assert.Equal("East,,North,25,South,40,Grand Total,", Shown(PivotShowDataAsType.DifferenceFrom, "(previous)"));
        // The largest value ranks 1, so South (70) is 1, North (30) is 2 and East (5) is 3.
        Assert.Equal("East,3,North,2,South,1,Grand Total,", Shown(PivotShowDataAsType.RankDescending));
        // West is not a Region item, so I3 shows #N/A.
        Shown(PivotShowDataAsType.PercentOf, "West");
        Assert.Equal(CellValue.OfError(CellError.NotAvailable), sheet["I3"].Value);
        sales.ShowDataAs = null;

        // Twice doubles Sales for each region, and NorthSouth adds North and South: 30+70 = 100,
        // doubled to 200.
        pivot.CalculatedFields.Add("Twice", "=Sales*2");
        pivot.DataFields.Add("Twice");
        region.CalculatedItems.Add("NorthSouth", "=North+South");
        pivot.Refresh();
        Assert.Equal("East,5,10,North,30,60,South,70,140,NorthSouth,100,200", Cells(sheet, "H2:J5"));
        // A formula that refers to an unknown field is rejected.
        Assert.Throws<ArgumentException>(() => pivot.CalculatedFields.Add("Bad", "=Nope*2"));
        Assert.True(pivot.CalculatedFields.Remove("Twice"));
        Assert.True(region.CalculatedItems.Remove("NorthSouth"));

        // Region is swapped for Date. Grouping by years and quarters gives 2024 Qtr1 as 10+20,
        // 2024 Qtr2 as 30, and 2025 Qtr1 as 40+5.
        pivot.RowFields.RemoveAt(0);
        pivot.RowFields.Add("Date");
        pivot.Fields["Date"].GroupByDate(PivotDateGroupBy.Years, PivotDateGroupBy.Quarters);
        Assert.Equal("2024 Qtr1,30,2024 Qtr2,30,2025 Qtr1,45,Grand Total,105", Rows());
        // The Date field's own group lists only Years.
        Assert.Equal([PivotDateGroupBy.Years], pivot.Fields["Date"].Group!.DateParts);
        pivot.Fields["Date"].Ungroup();
        pivot.RowFields.Add("Qty");
        pivot.RowFields.RemoveAt(0);
        // Start 0, end 4 and width 2 give bins 0-1 (Qty 1: 10+5), 2-3 (20+30) and 4-5 (40).
        pivot.Fields["Qty"].GroupByNumber(0, 4, 2);
        Assert.Equal("0-1,15,2-3,50,4-5,40,Grand Total,105", Rows());
        Assert.Equal(2, pivot.Fields["Qty"].Group!.Interval);

        // An interval of 0 and a Between whose low bound is above its high bound are both
        // rejected. By this point Region is no longer a row field, and the Sort and GroupByDate
        // calls on it throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => pivot.Fields["Qty"].GroupByNumber(0, 100, 0));
        Assert.Throws<ArgumentException>(() => region.ValueFilter = new PivotValueFilter(0, PivotValueFilterType.Between, 10, 5));
        Assert.Throws<InvalidOperationException>(() => region.Sort = new PivotFieldSort(true));
        Assert.Throws<InvalidOperationException>(() => pivot.Fields["Region"].GroupByDate(PivotDateGroupBy.Months));
    }

    /// <summary>
    /// Connects slicers and timelines to both a pivot and a table over the same data. It checks
    /// that selections hide table rows or narrow the pivot, and that several filters on one pivot
    /// combine.
    /// </summary>
    [Fact]
    public void SlicersAndTimelines()
    {
        using var workbook = new Workbook();
        var sheet = Sales(workbook);
        var pivot = sheet.PivotTables.Add("P", "H1", "A1:E6");
        pivot.RowFields.Add("Region");
        pivot.DataFields.Add("Sales");
        sheet.Tables.Add("Orders", "A1:E6");
        // Hidden lists which of sheet rows 1 to 5, the data rows, are hidden.
        int[] Hidden() => Enumerable.Range(1, 5).Where(r => sheet.Rows[r].Hidden).ToArray();
        // P[Region] names a pivot field, and the slicer defaults to the field name as caption, the
        // pivot's sheet, and SlicerStyleLight1.
        var slicer = workbook.Slicers.Add("Regions", "P[Region]");
        Assert.Equal(("Region", "Sheet1", "SlicerStyleLight1"), (slicer.Caption, slicer.SheetName, slicer.Style));
        workbook.Slicers.SetSelection("Regions", "North", "East");
        workbook.Slicers.SetStyle("Regions", "SlicerStyleDark2");
        Assert.Equal(["North", "East"], workbook.Slicers[0].Selection);
        Assert.Equal("SlicerStyleDark2", workbook.Slicers[0].Style);
        // With North and East selected, the pivot keeps East at 5 and North at 10+20, for a total
        // of 35.
        pivot.Refresh();
        Assert.Equal("Region,Sum of Sales,East,5,North,30,Grand Total,35", Cells(sheet, "H1:I4"));
        workbook.Slicers.Add("Order regions", "Orders[Region]");
        // Selecting South and East hides the two North rows, sheet rows 1 and 2. An empty
        // selection shows all rows again.
        workbook.Slicers.SetSelection("Order regions", "South", "East");
        Assert.Equal([1, 2], Hidden());
        workbook.Slicers.SetSelection("Order regions");
        Assert.Empty(Hidden());
        var board = workbook.Sheets.Add("Board");
        // This overload names the field, the pivot and the slicer cache, and places the slicer on
        // another sheet at the given anchor.
        workbook.Slicers.Add("Products", "Product", "P", "Slicer_Product", board, new DrawingAnchor(1, 1, 8, 4));
        Assert.Equal(("Board", 3), (workbook.Slicers[2].SheetName, workbook.Slicers.Count));

        // The field name matches regardless of case, and the timeline initially spans the earliest
        // to the latest date in the column.
        var timeline = workbook.Timelines.Add("Dates", "Orders", "date");
        Assert.Equal(("Date", new DateTime(2024, 1, 15), new DateTime(2025, 3, 3)), (timeline.DateField, timeline.Start, timeline.End));
        workbook.Timelines.SetRange("Dates", new DateTime(2024, 2, 1), new DateTime(2024, 12, 31));
        workbook.Timelines.Add("Board dates", "P", "Date", board, new DrawingAnchor(10, 1, 14, 6));
        Assert.Equal(new DateTime(2024, 2, 1), workbook.Timelines[0].Start);
        // Feb 1 to Dec 31 2024 keeps Feb 10 and Apr 5 (rows 2 and 3) and hides Jan 15 2024 and
        // both 2025 rows.
        Assert.Equal([1, 4, 5], Hidden());
        workbook.Timelines.SetRange("Board dates", new DateTime(2024, 2, 10), new DateTime(2025, 3, 3));
        // The pivot applies both the Regions slicer (North, East) and the board timeline from Feb
        // 10 2024 to Mar 3 2025. North's Jan 15 row drops out, leaving North at 20 and East at 5,
        // for a total of 25.
        pivot.Refresh();
        Assert.Equal("Region,Sum of Sales,East,5,North,20,Grand Total,25", Cells(sheet, "H1:I4"));
        Assert.Equal("Board", workbook.Timelines[1].SheetName);

        // The failing cases are a missing field, a reused timeline name, an unknown slicer name,
        // and a reversed date range.
        Assert.Throws<CaltetoException>(() => workbook.Slicers.Add("Bad", "P[Nope]"));
        Assert.Throws<CaltetoException>(() => workbook.Timelines.Add("Dates", "Orders", "Date"));
        Assert.Throws<KeyNotFoundException>(() => workbook.Slicers.SetSelection("Nope"));
        Assert.Throws<ArgumentException>(() => workbook.Timelines.SetRange("Dates", new DateTime(2025, 1, 1), new DateTime(2024, 1, 1)));
    }
}
