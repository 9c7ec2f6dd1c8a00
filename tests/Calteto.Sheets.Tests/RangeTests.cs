/*
 * Exercises range tools through xUnit facts that each build a fresh workbook with Book, change it
 * through ranges, rows, columns, finds and filters, and read the results back with Column. Column
 * reduces every cell to a double, a string or null, so an integer written in as 1 is read back as
 * 1.0. Each fact disposes its workbook through using. The static import supplies Bounds, which
 * gives zero-based (first row, first column, last row, last column) tuples, and OpenForeign, which
 * builds a workbook from a sheet XML fragment.
 */
using Calteto.Sheets.Charts;
using Calteto.Sheets.Content;
using Calteto.Sheets.Style;
using static Calteto.Sheets.Tests.WorkbookFileTests;

namespace Calteto.Sheets.Tests;

/// <summary>Rows, columns and range tools: structure, copy and fill, find, sort, filters and summaries (J16-J18, J32-J37).</summary>
public class RangeTests
{
    /// <summary>
    /// Writes the array into the first sheet starting at A1 and sizes the range from the array's
    /// own dimensions, so a 5 by 2 array fills rows 0-4 and columns 0-1 (A1:B5). The sheet comes
    /// back through the out parameter, and the caller disposes the returned workbook.
    /// </summary>
    private static Workbook Book(out Sheet sheet, object?[,] values)
    {
        var workbook = new Workbook();
        sheet = workbook.Sheets[0];
        sheet.GetRange(0, 0, values.GetLength(0) - 1, values.GetLength(1) - 1).SetValues(values);
        return workbook;
    }

    /// <summary>
    /// GetValues returns a two-dimensional array, and Cast enumerates it row by row. D1:F2
    /// therefore yields D1, E1, F1, D2, E2, F2. Numbers become double, text becomes string, and
    /// every other kind of value becomes null.
    /// </summary>
    private static object?[] Column(Sheet sheet, string range) =>
        sheet[range].GetValues().Cast<CellValue>().Select(v => v switch { CellValue.Number n => n.Value, CellValue.Text t => t.Value, _ => (object?)null }).ToArray();

    [Fact]
    public void RemoveDuplicatesAndSplitText()
    {
        using var workbook = Book(out var sheet, new object?[,] { { "k", "v" }, { "a", 1 }, { "A", 2 }, { "b", 3 }, { "a", 4 } });
        // The key is column 0 only, and case is ignored, so "A" and the second "a" both duplicate
        // the first "a". Two rows are removed, the first occurrence stays, and the survivors close
        // up, which leaves A4:B5 empty.
        Assert.Equal(2, sheet["A1:B5"].RemoveDuplicates([0], hasHeader: true));
        Assert.Equal(["k", "a", "b", null, null], Column(sheet, "A1:A5"));
        Assert.Equal([1.0, 3.0], Column(sheet, "B2:B3"));
        sheet["D1:D2"].SetValues(new object?[,] { { "x,y,3" }, { "p,,q" } });
        // Returns 3, the widest split. The text "3" becomes the number 3.0, and the empty middle
        // piece of "p,,q" leaves an empty cell in E2.
        Assert.Equal(3, sheet["D1:D2"].TextToColumns(","));
        Assert.Equal(["x", "y", 3.0, "p", null, "q"], Column(sheet, "D1:F2"));
        sheet["D4"].Value = "p,,q";
        // Merging consecutive delimiters turns "p,,q" into two pieces, and they are written at H1
        // instead of in place.
        Assert.Equal(2, sheet["D4"].TextToColumns(",", treatConsecutiveAsOne: true, destination: sheet["H1"]));
        Assert.Equal(["p", "q"], Column(sheet, "H1:I1"));
        // An empty key list is refused, and so is a source that spans two columns for
        // TextToColumns.
        Assert.Throws<ArgumentException>(() => sheet["A1:B5"].RemoveDuplicates([], true));
        Assert.Throws<ArgumentException>(() => sheet["A1:B1"].TextToColumns(","));
    }

    [Fact]
    public void CopyAndAutoFill()
    {
        using var workbook = Book(out var sheet, new object?[,] { { 1, null }, { 2, "Item 1" } });
        var other = workbook.Sheets.Add("Other");
        sheet[0, 1].Formula = "A1*2";
        sheet[0, 1].Style = new CellStyle { Font = new Font { Bold = true } };
        // A copy within the sheet shifts relative references by the move: B1's A1*2 lands in B5 as
        // A5*2, and the bold style comes with it.
        sheet["A1:B2"].CopyTo(sheet, 4, 0);
        Assert.Equal(("A5*2", true), (sheet[4, 1].Formula, sheet[4, 1].Style.Font.Bold));
        // Values keeps only the computed 2 (A1 holds 1) and drops the formula and the bold.
        // Formats keeps only the style. Formulas shifts the reference by the move from row 0 to
        // row 2, which gives A3*2.
        sheet["B1"].CopyTo(other, 0, 0, PasteType.Values);
        Assert.Equal((CellValue.Of(2), null, false), (other[0, 0].Value, other[0, 0].Formula, other[0, 0].Style.Font.Bold));
        sheet["B1"].CopyTo(other, 1, 0, PasteType.Formats);
        Assert.Equal((CellValue.Empty, true), (other[1, 0].Value, other[1, 0].Style.Font.Bold));
        sheet["B1"].CopyTo(other, 2, 1, PasteType.Formulas);
        Assert.Equal("A3*2", other[2, 1].Formula);

        // A two-cell numeric seed continues its step, so 1, 2 extends to 3, 4.
        sheet["A1:A2"].AutoFill(sheet["A1:A4"]);
        Assert.Equal([1.0, 2.0, 3.0, 4.0], Column(sheet, "A1:A4"));
        // Filling B1:B2 down repeats the formula with shifted references, so B3 gets A3*2. After
        // the one-cell fill from B4, B5 holds "Item 2".
        sheet["B1:B2"].AutoFill(sheet["B1:B4"]);
        sheet["B4"].AutoFill(sheet["B4:B5"]);
        Assert.Equal(("A3*2", "Item 2"), (sheet[2, 1].Formula, Column(sheet, "B5")[0]));
        // A single numeric seed is copied rather than stepped, so B1 and C1 both get 1.
        sheet["A1"].AutoFill(sheet["A1:C1"]);
        Assert.Equal([1.0, 1.0], Column(sheet, "B1:C1"));

        using var second = new Workbook();
        // Copying to a sheet of another workbook is refused, and so is a fill target that does not
        // contain the source.
        Assert.Throws<ArgumentException>(() => sheet["A1"].CopyTo(second.Sheets[0], 0, 0));
        Assert.Throws<ArgumentException>(() => sheet["A1:A2"].AutoFill(sheet["D5:E6"]));
    }

    [Fact]
    public void FindAndReplace()
    {
        using var workbook = Book(out var sheet, new object?[,] { { "apple pie", "banana" }, { "Apple", 12.5 } });
        sheet[1, 0].Style = new CellStyle { Font = new Font { Bold = true }, Fill = Color.Red };
        sheet[1, 1].Style = new CellStyle { NumberFormat = "0.00" };
        // By default the match is a case-insensitive substring, so "apple" hits both "apple pie"
        // and "Apple". Find returns A1.
        Assert.Equal((0, 0), (sheet.Find("apple")!.Row, sheet.Find("apple")!.Column));
        Assert.Equal(2, sheet.FindAll("apple").Count);
        Assert.Single(sheet.FindAll("apple", new FindOptions { MatchCase = true }));
        // With whole-cell wildcards, "a*e" matches "apple pie" and "Apple" but not "banana".
        Assert.Equal(2, sheet.FindAll("a*e", new FindOptions { UseWildcards = true, MatchEntireCell = true }).Count);
        Assert.Equal(1, sheet.Find("^b", new FindOptions { UseRegex = true })!.Column);
        // A number is searched by its formatted text: 12.5 under "0.00" reads "12.50".
        Assert.Equal(1, sheet.Find("12.50")!.Row);
        Assert.Null(sheet.Find("cherry"));
        var red = new FindOptions { Format = new FindFormat { FillColor = Color.Red, Bold = true } };
        // An empty search text combined with a format matches on the format alone, and only A2 is
        // both red-filled and bold.
        Assert.Equal(1, Assert.Single(sheet.FindAll("", red)).Row);
        Assert.Single(sheet.FindAll("", new FindOptions { Format = new FindFormat { NumberFormat = "0.00" } }));
        // Limited to the red bold cell, only "Apple" becomes "pear". The second call then matches
        // "apple pie" without regard to case and replaces only the matched part, giving "fig pie".
        Assert.Equal(1, sheet.ReplaceAll("apple", "pear", red));
        Assert.Equal(1, sheet.ReplaceAll("APPLE", "fig"));
        Assert.Equal(["fig pie", "pear"], Column(sheet, "A1:A2"));
        // Regex and wildcards together are refused, and so is a theme font colour used as a search
        // format.
        Assert.Throws<ArgumentException>(() => sheet.Find("a", new FindOptions { UseRegex = true, UseWildcards = true }));
        Assert.Throws<ArgumentException>(() => sheet.Find("a", new FindOptions { Format = new FindFormat { FontColor = Color.FromTheme(1) } }));
    }

    [Fact]
    public void InsertAndDeleteMoveCellsAndFormulas()
    {
        using var workbook = Book(out var sheet, new object?[,] { { 1 }, { 2 }, { 3 } });
        var other = workbook.Sheets.Add("Other");
        sheet[4, 0].Formula = "SUM(A1:A3)";
        other[0, 0].Formula = "Sheet1!A3*2";
        sheet.Rows[4].Height = 30;
        // Inserting two rows at index 1 moves the formula from row 4 to row 6. SUM(A1:A3) widens
        // to A1:A5 because the insertion falls inside it, the total stays 6, and row 4's height of
        // 30 moves to row 6.
        sheet.Rows.Insert(1, 2);
        Assert.Equal(("SUM(A1:A5)", CellValue.Of(6), 30.0), (sheet[6, 0].Formula, sheet[6, 0].Value, sheet.Rows[6].Height));
        // The reference on the other sheet follows the moved 3 from A3 to A5, still giving 3*2 =
        // 6.
        Assert.Equal(("Sheet1!A5*2", CellValue.Of(6)), (other[0, 0].Formula, other[0, 0].Value));
        // Row 4 now holds the moved 3. Deleting it shrinks the sum to A1:A4, giving 1+2 = 3, and
        // turns the other sheet's reference to it into a reference error.
        sheet.Rows.Delete(4);
        Assert.Equal(("SUM(A1:A4)", CellValue.Of(3)), (sheet[5, 0].Formula, sheet[5, 0].Value));
        Assert.Equal(CellValue.OfError(CellError.Reference), other[0, 0].Value);
        // Inserting two columns moves the data to column C. Deleting column 0 then leaves it in
        // column B, with the sum at B6 over B1:B4.
        sheet.Columns.Insert(0, 2);
        Assert.Equal("SUM(C1:C4)", sheet[5, 2].Formula);
        sheet.Columns.Delete(0);
        // Only column B shifts down one cell: 1 moves to B2, and both the sum's position and its
        // range move down one row.
        sheet["B1"].InsertCells(Shift.Down);
        Assert.Equal(("SUM(B2:B5)", CellValue.Empty, CellValue.Of(1)), (sheet[6, 1].Formula, sheet[0, 1].Value, sheet[1, 1].Value));
        sheet["B1"].DeleteCells(Shift.Up);
        // After DeleteCells restores B1, inserting at A1 with a right shift pushes row 0 along, so
        // B1's 1 reaches C1. Deleting A1:B1 to the left brings it back to A1.
        sheet["A1"].InsertCells(Shift.Right);
        Assert.Equal(CellValue.Of(1), sheet[0, 2].Value);
        sheet["A1:B1"].DeleteCells(Shift.Left);
        Assert.Equal(CellValue.Of(1), sheet[0, 0].Value);
        // Negative indexes are out of range. Inserting at index 1048576, one past the last row,
        // throws CaltetoException, and Shift.Up is refused for InsertCells.
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.Rows.Insert(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.Columns.Delete(-1));
        Assert.Throws<CaltetoException>(() => sheet.Rows.Insert(1048576));
        Assert.Throws<ArgumentException>(() => sheet["A1"].InsertCells(Shift.Up));
    }

    [Fact]
    public void StoredObjectsFollowTheirCells()
    {
        using var workbook = Book(out var sheet, new object?[,] { { 1 }, { 2 } });
        sheet[1, 0].Comment = new Comment("Ann", "note");
        sheet.Validations.Add("A2:A3", Validation.List("a", "b"));
        var chart = sheet.Charts.Add(ChartType.Column, "C2:E6");
        chart.Series.Add("s", "Sheet1!$A$1:$A$2");
        // Inserting two rows at the top moves the comment from A2 to A4, the validation from A2:A3
        // to A4:A5 and the chart anchor from C2:E6 to C4:E8. The series' absolute $A$1:$A$2 also
        // follows the moved cells, becoming $A$3:$A$4.
        sheet.Rows.Insert(0, 2);
        Assert.Equal("note", sheet[3, 0].Comment!.Text);
        Assert.Equal((3, 0, 4, 0), Bounds(sheet.Validations[0].Range));
        Assert.Equal(("C4:E8", "Sheet1!$A$3:$A$4"), (chart.Anchor.ToA1(), chart.Series[0].Values));
    }

    [Fact]
    public void RowAndColumnSettings()
    {
        using var workbook = Book(out var sheet, new object?[,] { { "a\nb", "x" } });
        var (rows, columns) = (sheet.Rows, sheet.Columns);
        // An untouched row reports the default 15-point height, not marked custom, and an
        // untouched column reports the default width of 8.43.
        Assert.Equal((15.0, false, 8.43), (rows[3].Height, rows[3].IsHeightCustom, columns[1].Width));
        rows[3].Height = 24;
        rows[3].Hidden = true;
        rows[3].Style = new CellStyle { Font = new Font { Bold = true } };
        Assert.Equal((24.0, true, true, true), (rows[3].Height, rows[3].IsHeightCustom, rows[3].Hidden, rows[3].Style!.Font.Bold));
        columns["C"].Width = 20;
        columns["C"].Hidden = true;
        // Setting width and hidden without a style leaves Style null and StyleId 0.
        Assert.Equal((20.0, true, true, null, 0), (columns[2].Width, columns[2].IsWidthCustom, columns[2].Hidden, columns[2].Style, columns[2].StyleId));
        // Grouping rows 5-7 gives them outline level 1, and collapsing the group hides them. Row
        // 8, outside the group, stays at level 0.
        rows.Group(5, 7);
        rows.SetGroupCollapsed(5, 7, true);
        columns.SetOutlineLevel(4, 4, 2);
        Assert.Equal((1, true, 0), (rows[6].OutlineLevel, rows[6].Hidden, rows[8].OutlineLevel));
        // Only rows and columns with some setting are listed: row 3 for its height and style, and
        // rows 5-7 for grouping. Column 2 is listed for its width and column 4 for its outline
        // level.
        Assert.Equal([3, 5, 6, 7], rows.GetFormattedIndexes());
        Assert.Equal([2, 4], columns.GetFormattedIndexes());
        rows.DefaultHeight = 18;
        rows.IsDefaultHeightCustom = true;
        rows.DyDescent = 0.3;
        rows.SummaryBelow = false;
        columns.DefaultWidth = 10;
        columns.BaseWidth = 9;
        columns.SummaryRight = false;
        // The new defaults show through on row 1 and column 0, which have no settings of their
        // own.
        Assert.Equal((18.0, true, 0.3, false), (rows[1].Height, rows.IsDefaultHeightCustom, rows.DyDescent, rows.SummaryBelow));
        Assert.Equal((10.0, 9, false), (columns[0].Width, columns.BaseWidth, columns.SummaryRight));
        // Row 0 holds two lines ("a\nb"), so AutoFit sets its height to 30 and clears the custom
        // flag. Auto-fitting a column, by contrast, marks its width as custom.
        rows[0].AutoFit();
        columns[0].AutoFit();
        Assert.Equal((30.0, false, true), (rows[0].Height, rows[0].IsHeightCustom, columns[0].IsWidthCustom));
        // Widening column A to 150 pushes the printout onto a second page.
        Assert.Equal(1, sheet.GetPageCount());
        columns[0].Width = 150;
        Assert.Equal(2, sheet.GetPageCount());
        // "1A" is not a column name, row 1048576 is past the last row, and outline level 8 is
        // refused.
        Assert.Throws<ArgumentException>(() => columns["1A"]);
        Assert.Throws<ArgumentOutOfRangeException>(() => rows[1048576]);
        Assert.Throws<CaltetoException>(() => rows.SetOutlineLevel(0, 1, 8));
    }

    [Fact]
    public void MergeCells()
    {
        using var workbook = Book(out var sheet, new object?[,] { { 1, 2 }, { 3, 4 } });
        // Merging keeps only the top-left value, so B2's 4 is cleared.
        sheet["A1:B2"].Merge();
        Assert.Equal((0, 0, 1, 1), Bounds(Assert.Single(sheet.MergedRegions)));
        Assert.Equal((CellValue.Of(1), CellValue.Empty), (sheet[0, 0].Value, sheet[1, 1].Value));
        // A merge that overlaps an existing region is refused.
        Assert.Throws<CaltetoException>(() => sheet["B2:C3"].Merge());
        sheet["A1"].Unmerge();
        Assert.Empty(sheet.MergedRegions);
        // Returns 3. The first region is A5:C5, and inserting a row above moves it to row 5
        // (A6:C6).
        Assert.Equal(3, sheet["A5:C7"].AutoMerge(horizontal: true));
        sheet.Rows.Insert(0);
        Assert.Equal((5, 0, 5, 2), Bounds(sheet.MergedRegions[0]));
        // GetRange refuses a last row that comes before the first.
        Assert.Throws<ArgumentException>(() => sheet.GetRange(5, 0, 2, 0));
        // The XML reference B2:C3 becomes zero-based (1, 1, 2, 2).
        using var foreign = OpenForeign("<sheetData/><mergeCells count=\"1\"><mergeCell ref=\"B2:C3\"/></mergeCells>");
        Assert.Equal((1, 1, 2, 2), Bounds(Assert.Single(foreign.Sheets[0].MergedRegions)));
    }

    [Fact]
    public void SortRows()
    {
        using var workbook = Book(out var sheet, new object?[,] { { "b", 2 }, { null, 9 }, { "a", 1 }, { "c", 3 } });
        sheet["C1:C4"].SetFormula("B1*10");
        var range = sheet["A1:C4"];
        // Sorting moves whole rows, including the C formulas, and puts the blank key last. The
        // formula now in C1 reads B1*10 and shows 10 from the moved 1, so each formula stays
        // relative to its new row.
        range.Sort(0);
        Assert.Equal(["a", "b", "c", null], Column(sheet, "A1:A4"));
        Assert.Equal(("B1*10", CellValue.Of(10)), (sheet[0, 2].Formula, sheet[0, 2].Value));
        range.Sort(new SortKey(1, false));
        Assert.Equal([9.0, 3.0, 2.0, 1.0], Column(sheet, "B1:B4"));
        // The custom order c, a, b is followed, and the blank key still goes last.
        range.Sort(new SortKey(0) { CustomOrder = ["c", "a", "b"] });
        Assert.Equal(["c", "a", "b", null], Column(sheet, "A1:A4"));
        sheet["E1:G1"].SetValues(new object?[,] { { "z", "x", "y" } });
        // Sorting left to right reorders columns by the values in row 0.
        sheet["E1:G1"].SortLeftToRight(new SortKey(0));
        Assert.Equal(["x", "y", "z"], Column(sheet, "E1:G1"));
        // The styles are set after the custom sort, so the red fill marks "b" in row 2 and the
        // blue font marks "a" in row 1.
        sheet[2, 0].Style = new CellStyle { Fill = Color.Red };
        sheet[1, 0].Style = new CellStyle { Font = new Font { Color = Color.Blue } };
        // The red "b" comes first, and the other rows keep their order c, a, blank.
        range.SortByFillColor(0, false, Color.Red);
        Assert.Equal(["b", "c", "a", null], Column(sheet, "A1:A4"));
        range.SortByFontColor(0, true, Color.Blue);
        Assert.Equal(["b", "a", "c", null], Column(sheet, "A1:A4"));
        Assert.Throws<ArgumentNullException>(() => range.Sort((SortKey[])null!));
        Assert.Throws<ArgumentNullException>(() => range.SortByFillColor(0, false, null!));
    }

    [Fact]
    public void FilterRows()
    {
        using var workbook = Book(out var sheet, new object?[,]
            { { "Name", "Score", "Day" }, { "a", 10, 45292 }, { "b", 20, 44927 }, { "c", 30, 45300 }, { "d", 40, null } });
        var filter = sheet.AutoFilter;
        // Checks only the four data rows, 1-4; header row 0 is never included.
        int[] Hidden() => Enumerable.Range(1, 4).Where(r => sheet.Rows[r].Hidden).ToArray();
        // Assigning a range turns the filter on.
        filter.Range = sheet["A1:C5"];
        Assert.Equal((true, (0, 0, 4, 2)), (filter.IsEnabled, Bounds(filter.Range)));
        // Keeping values above 15 and below 40 leaves 20 and 30, so rows 1 (10) and 4 (40) are
        // hidden without a call to Apply.
        filter[1].FilterByCondition(FilterOperator.GreaterThan, "15", FilterOperator.LessThan, "40");
        Assert.Equal([1, 4], Hidden());
        // Top 2 by Score keeps 30 and 40, so rows 1 and 2 are hidden.
        filter[1].FilterTop(2);
        Assert.Equal(2, filter.Apply());
        Assert.Equal([1, 2], Hidden());
        // The bottom 25 percent of four values keeps only the lowest, 10, so rows 2-4 are hidden.
        filter[1].FilterBottom(25, percent: true);
        Assert.Equal([2, 3, 4], Hidden());
        filter[1].Clear();
        filter[0].FilterByValues("a", "?");
        Assert.Equal(0, filter.Apply());
        // The values a and c keep rows 1 and 3 visible.
        filter[0].FilterByValues("a", "c");
        Assert.Equal([2, 4], Hidden());
        filter[0].Clear();
        // The average of 10, 20, 30 and 40 is 25, so only 30 and 40 stay visible.
        filter[1].FilterDynamic(DynamicFilterType.AboveAverage);
        Assert.Equal([1, 2], Hidden());
        filter[1].Clear();
        // Only row 2's date falls outside 2024, and includeBlank keeps the empty date in row 4.
        filter[2].FilterByDates([DateGroupItem.ForYear(2024)], includeBlank: true);
        Assert.Equal([2], Hidden());
        // Clearing the range turns the filter off and shows every row again.
        filter.Range = null;
        Assert.False(filter.IsEnabled);
        Assert.Empty(Hidden());

        // The criteria range is the header Score with ">25" under it, so only c (30) and d (40)
        // pass.
        sheet["E1:E2"].SetValues(new object?[,] { { "Score" }, { ">25" } });
        Assert.Equal(2, sheet["A1:C5"].AdvancedFilter(sheet["E1:E2"]));
        Assert.Equal([1, 2], Hidden());
        // The copy variant leaves rows as they are and writes the header and matching rows from G1
        // down.
        Assert.Equal(2, sheet["A1:C5"].AdvancedFilterCopyTo(sheet["E1:E2"], sheet["G1"]));
        Assert.Equal(["Name", "c", "d"], Column(sheet, "G1:G3"));
        var other = workbook.Sheets.Add("Other");
        // A filter range or a criteria range on another sheet is refused.
        Assert.Throws<ArgumentException>(() => filter.Range = other["A1:B2"]);
        Assert.Throws<ArgumentException>(() => sheet["A1:C5"].AdvancedFilter(other["A1:A2"]));
    }

    [Fact]
    public void SubtotalsAndConsolidation()
    {
        using var workbook = Book(out var sheet, new object?[,] { { "Region", "Sales" }, { "East", 1 }, { "East", 2 }, { "West", 3 }, { "West", 4 } });
        // A total row goes after each change of Region, and a grand total goes at the end, three
        // rows in all. East Total lands at row 3 with SUBTOTAL function 9 (sum) over B2:B3 = 3.
        // West gives 3+4 = 7, and the grand total is 10.
        Assert.Equal(3, sheet["A1:B5"].Subtotal(0, SubtotalFunction.Sum, [1], hasHeaders: true));
        Assert.Equal(["East Total", "West", "West", "West Total", "Grand Total"], Column(sheet, "A4:A8"));
        Assert.Equal(("SUBTOTAL(9,B2:B3)", 3.0, 7.0, 10.0), (sheet[3, 1].Formula, sheet[3, 1].GetValue<double>(), sheet[6, 1].GetValue<double>(), sheet[7, 1].GetValue<double>()));

        var data = workbook.Sheets.Add("Data");
        data["A1:E3"].SetValues(new object?[,] { { null, "x", null, null, "x" }, { "p", 1, null, "q", 10 }, { "q", 2, null, "p", 20 } });
        // Without labels, ranges are combined by position: 1+10 = 11 and 2+20 = 22. The result is
        // the written block A11:A12 as zero-based bounds.
        Assert.Equal([10, 0, 11, 0], sheet.Consolidate(10, 0, ConsolidateFunction.Sum, data["B2:B3"], data["E2:E3"]));
        Assert.Equal([11.0, 22.0], Column(sheet, "A11:A12"));
        // With labels, rows are matched by the left-column label: p gives max(1, 20) = 20 and q
        // gives max(2, 10) = 10. The top label x heads the column, and the corner is left empty.
        sheet.Consolidate(12, 0, ConsolidateFunction.Max, new ConsolidateOptions { TopRow = true, LeftColumn = true }, data["A1:B3"], data["D1:E3"]);
        Assert.Equal([null, "x", "p", 20.0, "q", 10.0], Column(sheet, "A13:B15"));
        Assert.Throws<ArgumentNullException>(() => sheet["A1:B5"].Subtotal(0, SubtotalFunction.Sum, null!));
        Assert.Throws<ArgumentNullException>(() => data.Consolidate(0, 0, ConsolidateFunction.Sum, (ConsolidateOptions)null!, data["B2:B3"]));
    }
}
