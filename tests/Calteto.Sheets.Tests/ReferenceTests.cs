/*
 * Checks value rules that need no workbook: drawing anchors built from A1 text, workbook formats
 * looked up by file extension, and colours parsed from text tokens.
 */
using Calteto.Sheets.Drawing;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Tests;

/// <summary>The rules that need no engine: A1 references, format extensions and colours.</summary>
public class ReferenceTests
{
    [Fact]
    public void AnchorsComeFromA1Ranges()
    {
        var anchor = DrawingAnchor.Cover("B2:D5");
        Assert.Equal(new AnchorPoint(1, 1), anchor.From);
        // To is one past the last cell: D5 is zero-based (4, 3), so To is (5, 4), while From is
        // B2's own (1, 1).
        Assert.Equal(new AnchorPoint(5, 4), anchor.To);
        Assert.Equal("B2:D5", anchor.ToA1());
        // Reversed corners are put in order, a single cell reads back once, a whole column spans every row.
        Assert.Equal("B2:D5", DrawingAnchor.Cover("D5:B2").ToA1());
        Assert.Equal("AA10", DrawingAnchor.Cover("AA10").ToA1());
        Assert.Equal(new AnchorPoint(1048576, 3), DrawingAnchor.Cover("A:C").To);
        Assert.Equal(new AnchorPoint(4, 16384), DrawingAnchor.Cover("2:4").To);
        Assert.Throws<ArgumentException>(() => DrawingAnchor.Cover("A1:C"));
        Assert.Throws<ArgumentException>(() => DrawingAnchor.Cover("B2X"));
        Assert.Throws<ArgumentException>(() => new DrawingAnchor(5, 5, 4, 6));
    }

    [Fact]
    public void ExtensionsMapToFormats()
    {
        // Only the last extension counts, case is ignored, and a leading dot is optional.
        Assert.Equal(WorkbookFormat.Xlsx, WorkbookFormatExtensions.FromExtension("q3.report.XLSX"));
        Assert.Equal(WorkbookFormat.Html, WorkbookFormatExtensions.FromExtension(".htm"));
        Assert.Equal(WorkbookFormat.Tiff, WorkbookFormatExtensions.FromExtension("tiff"));
        Assert.Equal("jpg", WorkbookFormat.Jpeg.Extension());
        // Every format maps to an extension that maps back to the same format.
        foreach (var format in Enum.GetValues<WorkbookFormat>())
            Assert.Equal(format, WorkbookFormatExtensions.FromExtension(format.Extension()));
        // A name ending in a bare dot has no extension.
        Assert.False(WorkbookFormatExtensions.TryFromExtension("report.", out _));
        Assert.Throws<ArgumentException>(() => WorkbookFormatExtensions.FromExtension("foo"));
    }

    [Fact]
    public void ColoursParseFromTokens()
    {
        Assert.Equal(Color.Red, Color.Parse("#FF0000"));
        // In eight-digit hex the first pair is alpha, which is why blue writes out as #FF0000FF.
        Assert.Equal(0x80, Color.Parse("#80FF0000")!.A);
        // The tint is given in ten-thousandths, so -2500 means -0.25.
        Assert.Equal(Color.FromTheme(4, -0.25), Color.Parse("theme:4:-2500"));
        Assert.Equal(Color.FromIndex(10), Color.Parse("indexed:10"));
        Assert.True(Color.Parse("AUTO")!.IsAuto);
        Assert.Equal("#FF0000FF", Color.Blue.ToHex());
        // An out-of-range theme slot, an out-of-range index and a colour word all parse to null
        // instead of throwing.
        Assert.Null(Color.Parse("theme:12"));
        Assert.Null(Color.Parse("indexed:256"));
        Assert.Null(Color.Parse("red"));
    }
}
