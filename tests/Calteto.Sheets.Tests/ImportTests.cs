/*
 * Checks that ImportData writes records or dictionaries as rows from a start cell, with an
 * optional styled header row. It also checks choosing and relabelling columns, storing dates as
 * serials in the workbook's date system, and rejecting bad input.
 */
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Tests;

public class ImportTests
{
    private sealed record Order(string Item, double Price, DateOnly Due);

    [Fact]
    public void ImportsRecordsAndDictionaries()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        Order[] orders = [new("Apple", 0.5, new DateOnly(2024, 1, 2)), new("Pear", 0.75, new DateOnly(2024, 1, 3))];
        var options = new ImportOptions
        {
            Columns = ["Item", "Due"],
            ColumnLabels = ["Fruit", "Due date"],
            HeaderStyle = new CellStyle { Font = new Font { Bold = true } },
        };
        // The count includes the header row: one header plus two orders gives 3, and start (1, 1)
        // puts the block at B2.
        Assert.Equal(3, sheet.ImportData(1, 1, orders, options));
        Assert.Equal(new CellValue[,] { { "Fruit", "Due date" }, { "Apple", 45293 }, { "Pear", 45294 } }, sheet["B2:C4"].GetValues());
        // C2 is the Due date header, so it takes the bold header style; C3 holds data and keeps
        // the default style.
        Assert.True(sheet["C2"].Style.Font.Bold);
        Assert.False(sheet["C3"].Style.Font.Bold);
        // In the 1904 date system the same date is a smaller serial, and reads back as itself.
        workbook.Date1904 = true;
        sheet.ImportData(5, 0, [new Order("Fig", 1, new DateOnly(1990, 2, 28))], new ImportOptions { Headers = false });
        Assert.Equal((CellValue.Of(31470), (DateOnly?)new DateOnly(1990, 2, 28)), (sheet[5, 2].Value, sheet[5, 2].DateValue));

        var rows = new[] { new Dictionary<string, object?> { ["a"] = 1 }, new Dictionary<string, object?> { ["b"] = "x" } };
        // Each dictionary key gets its own column in the order first met, so a is column A and b
        // is column B. A row without a key leaves that cell empty.
        Assert.Equal(2, sheet.ImportData(10, 0, rows, new ImportOptions { Headers = false }));
        Assert.Equal(new CellValue[,] { { 1, CellValue.Empty }, { CellValue.Empty, "x" } }, sheet["A11:B12"].GetValues());

        Assert.Throws<CaltetoException>(() => sheet.ImportData<Order>(0, 0, null!));
        Assert.Throws<CaltetoException>(() => sheet.ImportData(0, 0, orders, new ImportOptions { ColumnLabels = ["One"] }));
    }
}
