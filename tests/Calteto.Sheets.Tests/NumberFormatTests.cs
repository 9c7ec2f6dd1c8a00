/*
 * Checks how dates become serial numbers in the 1900 and 1904 systems and display through a cell's
 * number format. It also checks how Formats.Format renders numbers with thousands separators,
 * percent, exponents, negative sections and cultures, and how Formats.Parse classifies typed
 * input.
 */
using Calteto.Sheets.Format;

namespace Calteto.Sheets.Tests;

/// <summary>Dates, number formats, displayed text and typed input (J12, J28) on the stand-in engine.</summary>
public class NumberFormatTests
{
    [Fact]
    public void DatesInBothSystems()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        sheet[0, 0].DateValue = new DateOnly(2024, 1, 15);
        // 2024-01-15 is serial 45306 in the 1900 system, and with no format set the date displays
        // as yyyy-mm-dd.
        Assert.Equal(CellValue.Of(45306), sheet[0, 0].Value);
        Assert.Equal("2024-01-15", sheet[0, 0].FormattedText);
        sheet[1, 0].Style = sheet[1, 0].Style with { NumberFormat = "d mmm yyyy" };
        sheet[1, 0].DateTimeValue = new DateTime(2024, 1, 15, 18, 30, 0);
        Assert.Equal("15 Jan 2024", sheet[1, 0].FormattedText);
        // The time of day is kept as the serial's fraction, so it reads back exactly even though
        // the format shows only the date.
        Assert.Equal(new DateTime(2024, 1, 15, 18, 30, 0), sheet[1, 0].DateTimeValue);
        workbook.Date1904 = true;
        sheet[2, 0].DateValue = new DateOnly(2024, 1, 15);
        // Serials in the 1904 system are 1462 lower, 43844 here, yet the cell still displays the
        // same date.
        Assert.Equal(CellValue.Of(45306 - 1462), sheet[2, 0].Value);
        Assert.Equal("2024-01-15", sheet[2, 0].FormattedText);
        Assert.Throws<ArgumentException>(() => CellValue.From(DateTime.Now));
    }

    [Fact]
    public void FormatsDisplayAndParse()
    {
        Assert.Equal("1,234.57", Formats.Format(1234.567, "#,##0.00"));
        Assert.Equal("12.5%", Formats.Format(0.125, "0.0%"));
        Assert.Equal("1.23E+04", Formats.Format(12345, "0.00E+00"));
        // The second section formats negatives and already shows them in brackets, so no minus
        // sign is added.
        Assert.Equal("(5)", Formats.Format(-5, "0;(0)"));
        Assert.Equal("1.234,57", Formats.Format(1234.567, "#,##0.00", "de-DE"));
        Assert.Equal("mars", Formats.Format(45352, "mmmm", "fr-FR"));
        // An unknown culture name throws instead of falling back to a default.
        Assert.Throws<CaltetoException>(() => Formats.Format(1, "0", "xx-XX"));

        using var workbook = new Workbook();
        var cell = workbook.Sheets[0][0, 0];
        cell.Value = 0.5;
        cell.Style = cell.Style with { NumberFormat = "0%" };
        Assert.Equal("50%", cell.FormattedText);
        cell.Value = "text";
        Assert.Equal("text", cell.FormattedText);

        // "12%" parses as the number 0.12 and keeps the typed text.
        Assert.Equal(new ParsedValue(ParsedValue.InputKind.Number, 0.12, "12%"), Formats.Parse("12%"));
        Assert.Equal(ParsedValue.InputKind.Date, Formats.Parse("2024-01-15").Kind);
        Assert.True(Formats.Parse("TRUE").BooleanValue);
        // A leading = marks a formula, and Text holds it without the =.
        Assert.Equal("SUM(A1)", Formats.Parse("=SUM(A1)").Text);
        Assert.Equal(ParsedValue.InputKind.Text, Formats.Parse("hello").Kind);
        Assert.Throws<ArgumentNullException>(() => Formats.Parse(null!));
    }
}
