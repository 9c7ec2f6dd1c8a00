/*
 * Exercises the chart API: series on column, combo and bubble charts, pivot charts that follow
 * their pivot table's output, formatting that survives a save and reopen, chart sheets, sparkline
 * groups, and PNG and SVG rendering. Each test builds its own workbook, most of them through Data,
 * and charts refer to its cells by A1 strings. The assertions fix both the results and the
 * exceptions thrown for invalid chart types, indexes, values and sizes.
 */
using System.Buffers.Binary;
using Calteto.Sheets.Charts;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Tests;

/// <summary>Charts, chart sheets, sparklines and chart images (J54-J57, J08).</summary>
public class ChartTests
{
    /// <summary>
    /// Fills A1:B3 of the first sheet with the rows 1,4 / 2,-5 / 3,6 and returns that sheet, so any
    /// series over A1:A3 or B1:B3 has three points.
    /// </summary>
    private static Sheet Data(Workbook book)
    {
        var sheet = book.Sheets[0];
        sheet["A1:B3"].SetValues(new CellValue[,] { { 1, 4 }, { 2, -5 }, { 3, 6 } });
        return sheet;
    }

    [Fact]
    public void ChartsWithSeries()
    {
        using var book = new Workbook();
        var sheet = Data(book);
        var chart = sheet.Charts.Add(ChartType.Column, "D1:J10");
        chart.Series.Add("first", "Sheet1!$A$1:$A$3");
        chart.Series.Add("second", "Sheet1!$B$1:$B$3", "Sheet1!$A$1:$A$3");
        Assert.Equal(["first", "second"], chart.Series.Select(s => s.Name));
        Assert.Equal("Sheet1!$A$1:$A$3", chart.Series[1].Categories);
        // A per-series chart type is accepted only on the combo chart below; on a plain column
        // chart Add throws. A null values reference throws ArgumentNullException.
        Assert.Throws<InvalidOperationException>(() => chart.Series.Add("s", "A1:A3", chartType: ChartType.Line));
        Assert.Throws<ArgumentNullException>(() => chart.Series.Add("s", null!));

        // The combo chart mixes a column series with a line series on the secondary axis, and the
        // second series keeps both settings.
        var combo = sheet.Charts.Add(ChartType.Combo, "D12:J20");
        combo.Series.Add("bars", "A1:A3");
        combo.Series.Add("line", "B1:B3", chartType: ChartType.Line, onSecondaryAxis: true);
        Assert.Equal((ChartType.Line, true), (combo.Series[1].ChartType!.Value, combo.Series[1].OnSecondaryAxis));
        var bubble = sheet.Charts.Add(ChartType.Bubble, "L1:R10");
        // AddBubble takes the sizes reference as its last argument, which the next assert reads
        // back as BubbleSizes.
        bubble.Series.AddBubble("b", "B1:B3", "A1:A3", "A1:A3");
        Assert.Equal(("A1:A3", "D12:J20"), (bubble.Series[0].BubbleSizes, combo.Anchor.ToA1()));
        // No pivot table exists yet, so a pivot chart for pivot index 0 cannot be added.
        Assert.Throws<InvalidOperationException>(() => sheet.Charts.AddPivotChart(0, ChartType.Column, "A10:C20"));

        chart.Series.RemoveAt(0);
        Assert.Equal("second", Assert.Single(chart.Series).Name);
        // Removing index 1 drops the combo chart and leaves the column and bubble charts, so index
        // 2 is then out of range.
        sheet.Charts.RemoveAt(1);
        Assert.Equal([ChartType.Column, ChartType.Bubble], sheet.Charts.Select(c => c.Type));
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.Charts.RemoveAt(2));
        sheet.Charts.Clear();
        Assert.Empty(sheet.Charts);

        sheet["A30:D38"].SetValues(new object?[,]
        {
            { "Region", "Product", "Date", "Sales" }, { "North", "A", 45300, 10 }, { "South", "A", 45301, 20 },
            { "East", "B", 45302, 30 }, { "North", "B", 45303, 40 }, { "West", "A", 45304, 5 },
            { "South", "B", 45305, 15 }, { "East", "A", 45306, 25 }, { "North", "A", 45307, 35 },
        });
        // The pivot at F30 sums Sales by Region over A30:D38. After Refresh its body sits in
        // F31:G34, sorted by region: East 30+25=55, North 10+40+35=85, South 20+15=35, West 5.
        var pivot = sheet.PivotTables.Add("P", "F30", "A30:D38");
        pivot.RowFields.Add("Region");
        pivot.DataFields.Add("Sales");
        pivot.Refresh();
        // The pivot chart takes its categories and values from the pivot body, not from the source
        // rows.
        var byRegion = sheet.Charts.AddPivotChart(0, ChartType.Column, "I30:O40");
        var plotted = Assert.Single(byRegion.Series);
        Assert.Equal(("Sheet1!F31:F34", "Sheet1!G31:G34"), (plotted.Categories, plotted.Values));
        Assert.Equal(new CellValue[,] { { "East", 55 }, { "North", 85 }, { "South", 35 }, { "West", 5 } }, sheet["F31:G34"].GetValues());
        // A35 held West, so renaming it North leaves three regions. After the next Refresh the
        // same series object shrinks to F31:F33 and G31:G33, and North becomes 85+5=90, without
        // the chart being rebuilt.
        sheet["A35"].Value = "North";
        pivot.Refresh();
        Assert.Equal(("Sheet1!F31:F33", "Sheet1!G31:G33"), (plotted.Categories, plotted.Values));
        Assert.Equal(new CellValue[,] { { 55 }, { 90 }, { 35 } }, sheet["G31:G33"].GetValues());
        // Three elements with this fill are expected, one for each remaining category.
        Assert.Equal(3, byRegion.RenderSvg(300, 150).Split("fill=\"#4472c4\"").Length - 1);
    }

    [Fact]
    public void FormattingSurvivesSaveAndReopen()
    {
        // Sets chart, axis, legend, plot area, series, trendline, error bar and data point
        // formatting, saves the book to a temporary path, reopens it and reads every value back.
        var path = WorkbookFileTests.TempFile("chart.xlsx");
        using (var book = new Workbook())
        {
            var chart = Data(book).Charts.Add(ChartType.Column, "D1:J10");
            var series = chart.Series.Add("s", "A1:A3");
            chart.Title = "Sales";
            chart.Style = 12;
            chart.GapWidth = 80;
            chart.View3D = new View3D(15, 20, 100);
            chart.Legend.Position = LegendPosition.Bottom;
            chart.ValueAxis.Title = "Units";
            chart.ValueAxis.Maximum = 10;
            chart.CategoryAxis.Visible = false;
            chart.PlotArea.FillColor = Color.FromRgb(0, 128, 0);
            series.DataLabels = new DataLabels { ShowValue = true, FontSize = 9.5 };
            series.Trendlines.Add(new Trendline(TrendlineType.Polynomial) { Order = 3 });
            series.ErrorBars = new ErrorBars(ErrorBarValueType.Percentage, 5) { Include = ErrorBarInclude.Plus };
            series.Points[1].FillColor = Color.FromRgb(255, 0, 0);
            // Clearing the title and then setting it again must still leave Sales in the saved
            // file.
            chart.Title = null;
            chart.Title = "Sales";
            // Style 49, a gap width of 600 and a polynomial order of 7 are each rejected, while
            // 12, 80 and 3 above are accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => chart.Style = 49);
            Assert.Throws<ArgumentOutOfRangeException>(() => chart.GapWidth = 600);
            Assert.Throws<ArgumentOutOfRangeException>(() => series.Trendlines.Add(new Trendline(TrendlineType.Polynomial) { Order = 7 }));
            book.Save(path);
        }
        using var opened = Workbook.Open(path);
        var back = opened.Sheets[0].Charts[0];
        var s = back.Series[0];
        Assert.Equal(("Sales", 12, 80, new View3D(15, 20, 100)), (back.Title, back.Style, back.GapWidth, back.View3D));
        Assert.Equal((LegendPosition.Bottom, "Units", 10.0, false), (back.Legend.Position, back.ValueAxis.Title, back.ValueAxis.Maximum, back.CategoryAxis.Visible));
        Assert.Equal(Color.FromRgb(0, 128, 0), back.PlotArea.FillColor);
        Assert.Equal((true, 9.5), (s.DataLabels!.ShowValue, s.DataLabels.FontSize));
        Assert.Equal(3, Assert.Single(s.Trendlines).Order);
        Assert.Equal((ErrorBarValueType.Percentage, 5.0, ErrorBarInclude.Plus), (s.ErrorBars!.ValueType, s.ErrorBars.Value, s.ErrorBars.Include));
        // Only point 1 was formatted, so the reopened series holds a single point entry.
        Assert.Equal(Color.FromRgb(255, 0, 0), Assert.Single(s.Points).FillColor);
    }

    [Fact]
    public void ChartSheets()
    {
        using var book = new Workbook();
        // A chart sheet is also counted in Sheets, so the book then reports two sheets.
        var added = book.ChartSheets.Add("Share", ChartType.Pie);
        added.Chart!.Title = "Market";
        added.Chart.Series.Add("s", "Sheet1!A1:A3");
        Assert.Equal(2, book.Sheets.Count);
        // The lookup ignores case, and Index counts chart sheets only, so the first chart sheet is
        // 0.
        Assert.True(book.ChartSheets.TryGet("SHARE", out var found));
        Assert.Equal(("Share", 0, "Market", 1), (found.Name, found.Index, found.Chart!.Title, found.Chart.Series.Count));
        Assert.Throws<KeyNotFoundException>(() => book.ChartSheets["nope"]);
        // A chart on a chart sheet rejects a cell anchor.
        Assert.Throws<InvalidOperationException>(() => found.Chart.Anchor = "A1:B2");
        // The name clashes with the worksheet Sheet1 when case is ignored.
        Assert.Throws<CaltetoException>(() => book.ChartSheets.Add("sheet1", ChartType.Line));
        // The sheets now run Sheet1, Share, W, so the name is scoped to W at index 2. Removing the
        // chart sheet moves W to index 1, and the name's scope follows it.
        book.Names.Add("Local", "=W!$A$1", book.Sheets.Add("W"));
        book.ChartSheets.RemoveAt(0);
        Assert.Empty(book.ChartSheets);
        Assert.Equal((2, 1), (book.Sheets.Count, book.Names["Local"].SheetScope));
        Assert.Throws<ArgumentOutOfRangeException>(() => book.ChartSheets.RemoveAt(0));
    }

    [Fact]
    public void Sparklines()
    {
        using var book = new Workbook();
        var sparklines = Data(book).Sparklines;
        sparklines.Add(SparklineType.Line, "Sheet1!A1:A3", "C1");
        var added = sparklines.Add(SparklineType.WinLoss, "Sheet1!B1:B3", "C2");
        // Add returns the new group, equal to one built with a default SparklineStyle.
        Assert.Equal(new SparklineGroup(SparklineType.WinLoss, "Sheet1!B1:B3", "C2", new SparklineStyle()), added);
        // SetStyle replaces the style of group 0. With two groups, index 2 is out of range for
        // both SetStyle and the indexer.
        sparklines.SetStyle(0, new SparklineStyle { SeriesColor = Color.FromRgb(0, 0, 255), ShowMarkers = true });
        Assert.Equal(2, sparklines.Count);
        Assert.Equal((SparklineType.Line, "C1"), (sparklines[0].Type, sparklines[0].LocationRange));
        Assert.Equal(new SparklineStyle { SeriesColor = Color.FromRgb(0, 0, 255), ShowMarkers = true }, sparklines[0].Style);
        Assert.Throws<ArgumentOutOfRangeException>(() => sparklines.SetStyle(2, new SparklineStyle()));
        Assert.Throws<ArgumentOutOfRangeException>(() => sparklines[2]);
    }

    [Fact]
    public void ChartsRenderToImages()
    {
        using var book = new Workbook();
        var sheet = Data(book);
        var column = sheet.Charts.Add(ChartType.Column, "D1:J10");
        column.Series.Add("s", "A1:A3");
        column.Series[0].FillColor = Color.FromRgb(255, 0, 0);
        var png = column.RenderPng(200, 100);
        // PNG stores width and height as big-endian integers at bytes 16 and 20, inside the IHDR
        // chunk.
        Assert.Equal((200, 100), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        var svg = column.RenderSvg(300, 150);
        Assert.Contains("width=\"300\" height=\"150\"", svg);
        // The red series fill is expected three times, once for each of the three values in A1:A3.
        Assert.Equal(3, svg.Split("fill=\"#ff0000\"").Length - 1);
        var pie = sheet.Charts.Add(ChartType.Pie, "D12:J20");
        pie.Series.Add("p", "B1:B3");
        // A pie over the three values of B1:B3 is expected to produce three path elements.
        Assert.Equal(3, pie.RenderSvg(100, 100).Split("<path").Length - 1);
        // A zero width is rejected. The new chart sheet's bar chart has no series, and rendering
        // it throws NotSupportedException.
        Assert.Throws<ArgumentOutOfRangeException>(() => column.RenderPng(0, 100));
        Assert.Throws<NotSupportedException>(() => book.ChartSheets.Add("C", ChartType.Bar).Chart!.RenderSvg(10, 10));
    }
}
