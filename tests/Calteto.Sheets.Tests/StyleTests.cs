/*
 * Checks cell styles and the workbook-wide look. A full CellStyle is applied to a range and
 * compared by value, carried to another workbook by a sheet copy and read from raw styles XML.
 * Then the theme, default font, named styles and custom table style text are set and read back.
 */
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Tests;

/// <summary>Cell styles and the workbook-wide look (J26, J27).</summary>
public class StyleTests
{
    [Fact]
    public void StyleCells()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        var style = new CellStyle
        {
            Font = new Font { Name = "Arial", Size = 14, Bold = true, Color = Color.FromTheme(4, -0.25) },
            Fill = GradientFill.Linear(90, Color.FromRgb(255, 0, 0), Color.FromRgb(0, 0, 255)),
            Borders = Borders.Around(BorderStyle.Thin, Color.FromIndex(8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            WrapText = true,
            NumberFormat = "0.00",
            Locked = false,
            Hidden = true,
        };
        sheet["B2:C3"].Style = style;
        sheet["B2:C3"].Value = 1.5;
        Assert.Equal(style, sheet[2, 2].Style);
        Assert.Equal("1.50", sheet[2, 2].FormattedText);
        // One style set on a range gives every cell the same style id, and its "0.00" format makes
        // 1.5 display as "1.50".
        Assert.Equal(sheet["B2"].GetStyleIds()[0, 0], sheet["C3"].GetStyleIds()[0, 0]);
        sheet["C3"].Style = new CellStyle { Fill = Color.Yellow };
        // A plain colour assigned to Fill becomes the fill's foreground.
        Assert.Equal(Color.Yellow, sheet[2, 2].Style.Fill.Foreground);

        using var other = new Workbook();
        other.Sheets[0]["A1"].Style = new CellStyle { NumberFormat = "0%" };
        var copy = other.Sheets.AddCopy(sheet, "Copy");
        // The copy brings back an equal style even though the target's style table already holds
        // "0%".
        Assert.Equal(style, copy[1, 1].Style);

        // s="1" selects the second xf, whose fontId 1 is the bold font and which sets quotePrefix.
        // Changing only the number format with with keeps QuotePrefix.
        using var foreign = WorkbookFileTests.OpenForeign("<sheetData><row r=\"1\"><c r=\"A1\" s=\"1\"/></row></sheetData>",
            "<fonts count=\"2\"><font/><font><b/></font></fonts><cellXfs count=\"2\"><xf/><xf fontId=\"1\" quotePrefix=\"1\"/></cellXfs>");
        Assert.True(foreign.Sheets[0][0, 0].Style.Font.Bold);
        foreign.Sheets[0][0, 0].Style = foreign.Sheets[0][0, 0].Style with { NumberFormat = "@" };
        Assert.True(foreign.Sheets[0][0, 0].Style.QuotePrefix);

        // Theme slot 12 is refused, and so is a null style.
        Assert.Throws<ArgumentException>(() => Color.FromTheme(12));
        Assert.Throws<ArgumentNullException>(() => sheet["A1"].Style = null!);
    }

    [Fact]
    public void WorkbookLook()
    {
        using var workbook = new Workbook();
        var theme = workbook.Theme!;
        // Theme colours are stored as six hex digits without "#". WithColor accepts "#1a2b3c" and
        // stores it upper case.
        Assert.Equal("4472C4", theme[Theme.Slot.Accent1]);
        workbook.Theme = theme.WithColor(Theme.Slot.Accent1, "#1a2b3c") with { MajorFont = "Georgia" };
        Assert.Equal("1A2B3C", workbook.Theme!.Colors[(int)Theme.Slot.Accent1]);
        Assert.Equal("Georgia", workbook.Theme.MajorFont);

        workbook.DefaultFont = new Font { Name = "Verdana", Size = 10 };
        Assert.Equal(("Verdana", 10.0), (workbook.DefaultFont.Name, workbook.DefaultFont.Size));

        var sheet = workbook.Sheets[0];
        workbook.RegisterNamedStyle("Money", new CellStyle { NumberFormat = "#,##0.00" });
        Assert.True(workbook.HasNamedStyle("Money"));
        // The count is 2 after registering one style because the workbook already holds a named
        // style.
        Assert.Equal(2, workbook.NamedStyleCount);
        sheet["A1:A2"].ApplyNamedStyle("Money");
        // An unknown style name is ignored without an exception.
        sheet["A3"].ApplyNamedStyle("No such style");
        Assert.Equal("#,##0.00", sheet["A2"].Style.NumberFormat);
        // The update replaces the whole style and reaches cells that already use it: A1 falls back
        // to General and becomes italic.
        Assert.True(workbook.UpdateNamedStyle("Money", new CellStyle { Font = new Font { Italic = true } }));
        Assert.Equal(("General", true), (sheet["A1"].Style.NumberFormat, sheet["A1"].Style.Font.Italic));
        // Updating a name that was never registered returns false.
        Assert.False(workbook.UpdateNamedStyle("Other", new CellStyle()));
        sheet["A3"].ApplyNamedStyle("Money");
        Assert.True(sheet["A3"].Style.Font.Italic);
        Assert.True(workbook.RemoveNamedStyle("Money"));
        Assert.False(workbook.HasNamedStyle("Money"));
        // Removing the named style leaves cells with the look it last gave them.
        Assert.True(sheet["A1"].Style.Font.Italic);

        // The custom table styles are JSON text, stored as given and "[]" when there are none.
        Assert.Equal("[]", workbook.CustomTableStyles);
        workbook.CustomTableStyles = """[{"name":"Mine"}]""";
        Assert.Equal("""[{"name":"Mine"}]""", workbook.CustomTableStyles);

        // Five hex digits are refused, and so is a null style.
        Assert.Throws<ArgumentException>(() => theme.WithColor(Theme.Slot.Dark1, "#12345"));
        Assert.Throws<ArgumentNullException>(() => workbook.RegisterNamedStyle("Null", null!));
    }
}
