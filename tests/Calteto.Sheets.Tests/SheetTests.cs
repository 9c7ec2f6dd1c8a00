/*
 * Exercises sheet-level features: addressing ranges by A1 text, bulk number grids in columnar
 * storage, and adding, moving, renaming, copying and removing sheets. It also covers combining
 * workbooks, splitting one into files, panes and the sheet view. Each fact builds its own
 * workbooks. The split test writes real files in the folder of a TempFile path and reopens one of
 * them.
 */
using Calteto.Sheets.Drawing;
using Calteto.Sheets.Style;
using static Calteto.Sheets.Tests.WorkbookFileTests;

namespace Calteto.Sheets.Tests;

/// <summary>Ranges, numeric grids, managing and copying sheets, panes and the sheet view (J11, J13, J30, J31, J38, J39).</summary>
public class SheetTests
{
    [Fact]
    public void AddressAndInspectRanges()
    {
        using var workbook = new Workbook();
        var second = workbook.Sheets.Add("Second");
        second["B2:C3"].Value = 1;
        // An empty string still counts as content, so A4 stretches the used range to rows 1-3 and
        // columns 0-2.
        second[3, 0].Value = "";
        Assert.Equal((1, 1, 2, 2), Bounds(workbook.GetRange("Second!B2:C3")));
        // A whole-column reference spans rows 0 to 1048575.
        Assert.Equal((0, 0, 1048575, 2), Bounds(second["A:C"]));
        // A sheet prefix does not rebind the range: it stays on the sheet it was asked of.
        var prefixed = second["Data!A1:B2"];
        Assert.Equal(((0, 0, 1, 1), second.Index), (Bounds(prefixed), prefixed.SheetIndex));
        Assert.Equal((1, 0, 3, 2), Bounds(second.UsedRange));
        // Content flags are reported per cell: C3 holds a value and D3 holds nothing.
        Assert.Equal(CellContents.Value, second["C3:D3"].GetContentFlags()[0, 0]);
        Assert.Equal(CellContents.None, second["C3:D3"].GetContentFlags()[0, 1]);
        Assert.Null(workbook.Sheets[0].UsedRange);
        // A workbook-level address needs a sheet prefix, and row 0 does not exist in A1 notation.
        Assert.Throws<ArgumentException>(() => workbook.GetRange("A1"));
        Assert.Throws<ArgumentException>(() => second["B0"]);
    }

    [Fact]
    public void NumericGrids()
    {
        using var workbook = new Workbook(WorkbookStorage.Columnar);
        var range = workbook.Sheets[0].GetRange(0, 0, 1, 1);
        // A NaN leaves its cell empty and reads back as NaN.
        range.SetNumbers(new double[,] { { 1, 2 }, { double.NaN, 4 } });
        var read = range.GetNumbers();
        Assert.Equal(4, read[1, 1]);
        Assert.True(double.IsNaN(read[1, 0]));
        Assert.Equal(CellValue.Empty, range.GetValues()[1, 0]);
        // A flat array fills row by row, so 7 lands in A2. Three numbers for four cells are
        // refused.
        range.SetNumbers([5, 6, 7, 8]);
        Assert.Equal(7, workbook.Sheets[0][1, 0].GetValue<double>());
        Assert.Throws<ArgumentException>(() => range.SetNumbers([1, 2, 3]));
    }

    [Fact]
    public void ManageSheets()
    {
        using var workbook = new Workbook();
        var first = workbook.Sheets[0];
        var b = workbook.Sheets.Add("B");
        workbook.Names.Add("Local", "B!$A$1", b);
        var a = workbook.Sheets.Insert(0, "A");
        // Inserting A at the front moves B to index 2, and the sheet scope of its local name
        // follows.
        Assert.Equal(2, workbook.Names["Local"].SheetScope);
        // Moving the sheet at 0 to 2 takes A from the front to the end.
        workbook.Sheets.Move(0, 2);
        Assert.Equal(["Sheet1", "B", "A"], workbook.Sheets.Select(s => s.Name));
        Assert.Equal(2, a.Index);
        b.Name = "Beta";
        var copy = workbook.Sheets.AddCopy(b);
        // A copy gets " (2)" added to its name and a UniqueId of its own.
        Assert.Equal("Beta (2)", copy.Name);
        Assert.NotEqual(b.UniqueId, copy.UniqueId);
        // Setting the source id succeeds on the copy and fails on the original.
        Assert.True(copy.TrySetSourceSheetId(99));
        Assert.False(b.TrySetSourceSheetId(99));
        Assert.Equal(SheetType.Worksheet, copy.SheetType);
        a.Visibility = Visibility.VeryHidden;
        Assert.Equal(Visibility.VeryHidden, a.Visibility);
        workbook.ActiveSheet = b;
        // Removing a sheet that is not active leaves Beta active, and the removed sheet object
        // then throws when used.
        workbook.Sheets.Remove(first);
        Assert.Equal("Beta", workbook.ActiveSheet.Name);
        Assert.Throws<InvalidOperationException>(() => first.Name);
        // "/" is not allowed in a name. "beta" clashes with "Beta" because names are compared
        // without regard to case.
        Assert.Throws<CaltetoException>(() => b.Name = "bad/name");
        Assert.Throws<CaltetoException>(() => workbook.Sheets.Add("beta"));
        Assert.Throws<KeyNotFoundException>(() => workbook.Sheets["nope"]);
    }

    [Fact]
    public void CopyCombineAndSplit()
    {
        using var target = new Workbook();
        using var source = new Workbook();
        source.Sheets[0][0, 0].Value = "from source";
        source.Sheets.Add("Other")[1, 1].Value = 2;
        // The target already has Sheet1, so the copy becomes "Sheet1 (2)".
        var copied = target.Sheets.AddCopy(source.Sheets[0]);
        Assert.Equal("Sheet1 (2)", copied.Name);
        Assert.Equal("from source", copied[0, 0].GetValue<string>());
        // Combine appends a copy of every source sheet and numbers name clashes, so the second
        // Sheet1 becomes "Sheet1 (3)". A workbook cannot be combined with itself.
        target.Combine(source);
        Assert.Equal(["Sheet1", "Sheet1 (2)", "Sheet1 (3)", "Other"], target.Sheets.Select(s => s.Name));
        Assert.Throws<ArgumentException>(() => target.Combine(target));

        // The pattern fills in each sheet's index and name, and each file holds only its own sheet
        // and its data.
        var paths = source.SplitToFiles(Path.GetDirectoryName(TempFile("x"))!, "{index}-{name}.xlsx");
        Assert.Equal(["0-Sheet1.xlsx", "1-Other.xlsx"], paths.Select(Path.GetFileName));
        using var part = Workbook.Open(paths[1]);
        Assert.Equal(["Other"], part.Sheets.Select(s => s.Name));
        Assert.Equal(2, part.Sheets["Other"][1, 1].GetValue<int>());
    }

    [Fact]
    public void FreezeAndSplitPanes()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        sheet.FreezePanes(2, 1);
        Assert.Equal((2, 1), (sheet.FrozenRows, sheet.FrozenColumns));
        // Splitting replaces freezing and resets the frozen rows to 0.
        sheet.SplitPanes(5, 3);
        Assert.Equal((5, 3, 0), (sheet.SplitRow, sheet.SplitColumn, sheet.FrozenRows));
        sheet.Unfreeze();
        Assert.Equal((0, 0, 0), (sheet.FrozenRows, sheet.FrozenColumns, sheet.SplitRow));
        Assert.Throws<CaltetoException>(() => sheet.FreezePanes(-1, 0));
    }

    [Fact]
    public void SheetView()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        Assert.True(sheet.ShowGridlines && sheet.ShowHeadings && sheet.ShowZeros && !sheet.ShowFormulas);
        sheet.ShowGridlines = false;
        sheet.ShowFormulas = true;
        sheet.Zoom = 150;
        sheet.RightToLeft = true;
        sheet.ViewType = SheetViewType.PageLayout;
        sheet.TabColor = Color.FromTheme(4, 0.4);
        // The active cell and the space-separated selection list are both stored exactly as given.
        sheet.SetActiveCell("C3", "B2:D4 F1");
        Assert.Equal((false, true, 150, true), (sheet.ShowGridlines, sheet.ShowFormulas, sheet.Zoom, sheet.RightToLeft));
        Assert.Equal(SheetViewType.PageLayout, sheet.ViewType);
        Assert.Equal(Color.FromTheme(4, 0.4), sheet.TabColor);
        Assert.Equal(("C3", "B2:D4 F1"), (sheet.ActiveCell, sheet.SelectionSqref));
        Assert.True(sheet.TrySetScrollPosition(10, 2));
        // A negative position is refused and leaves the earlier position in place.
        Assert.False(sheet.TrySetScrollPosition(-1, 0));
        Assert.Equal((10, 2), (sheet.ScrollRow, sheet.ScrollColumn));
        sheet.BackgroundImage = new SheetImage([1, 2, 3], PictureFormat.Gif);
        Assert.Equal(PictureFormat.Gif, sheet.BackgroundImage!.Format);
        // Assigning null clears both the background image and the tab colour.
        sheet.BackgroundImage = null;
        sheet.TabColor = null;
        Assert.Null(sheet.BackgroundImage);
        Assert.Null(sheet.TabColor);
        // An image with no bytes is refused, and so is the address C0.
        Assert.Throws<ArgumentException>(() => sheet.BackgroundImage = new SheetImage([], PictureFormat.Png));
        Assert.Throws<CaltetoException>(() => sheet.SetActiveCell("C0"));
    }
}
