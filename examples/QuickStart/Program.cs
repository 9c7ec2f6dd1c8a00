// QuickStart: create a workbook, write a few values into two sheets, save it as .xlsx, then open
// the file again and print what it reads back.
using System.Globalization;
using Calteto.Sheets;

var path = Path.Combine(Path.GetTempPath(), "calteto-quickstart.xlsx");

using (var workbook = new Workbook())
{
    var prices = workbook.Sheets[0];
    prices.Name = "Prices";
    prices.GetRange(0, 0, 2, 1).SetValues(new CellValue[,]
    {
        { "Item", "Price" },
        { "Apple", 0.5 },
        { "Pear", 0.75 },
    });

    // One formula over the values above, calculated by the engine.
    prices[3, 0].Value = "Total";
    prices[3, 1].Formula = "SUM(B2:B3)";
    workbook.Recalculate();
    Console.WriteLine($"Total = {prices[3, 1].Formula} = {prices[3, 1].FormattedText}");

    var stock = workbook.Sheets.Add("Stock");
    stock[0, 0].Value = "In stock";
    stock[0, 1].Value = true;
    stock[1, 0].Value = "Crates";
    stock[1, 1].Value = 42;

    workbook.Save(path);
}

Console.WriteLine($"Saved and reopened {path}");
using var reopened = Workbook.Open(path);
foreach (var sheet in reopened.Sheets)
{
    Console.WriteLine($"[{sheet.Name}]");
    var values = sheet.UsedRange?.GetValues() ?? new CellValue[0, 0];
    for (var row = 0; row < values.GetLength(0); row++)
    {
        var cells = Enumerable.Range(0, values.GetLength(1)).Select(column => values[row, column] switch
        {
            CellValue.Number number => number.Value.ToString(CultureInfo.InvariantCulture),
            CellValue.Text text => text.Value,
            CellValue.Bool flag => flag.Value ? "TRUE" : "FALSE",
            CellValue.Error error => error.Display,
            _ => "",
        });
        Console.WriteLine("  " + string.Join(" | ", cells));
    }
}
