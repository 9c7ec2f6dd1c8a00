/*
 * Checks that page setup options read back and change the sheet's page count: title rows,
 * orientation, breaks, fit-to-pages, scale and print area. It also checks that headers and
 * footers, with first-page and even-page variants and pictures, read back and show in the PDF
 * output. The PDF bytes are read as Latin-1 text and searched with regexes for page content
 * streams and shown strings.
 */
using System.Text;
using System.Text.RegularExpressions;
using Calteto.Sheets.Drawing;

namespace Calteto.Sheets.Tests;

/// <summary>Page setup, breaks, headers and footers (J40, J41).</summary>
public class PageSetupTests
{
    [Fact]
    public void PageSetupReadsBackAndDrivesThePageCount()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        for (var row = 0; row < 90; row++) sheet[row, 0].Value = row;
        var setup = sheet.PageSetup;
        Assert.False(setup.IsDeclared);
        // With nothing declared, 90 rows at 45 per page make two pages.
        Assert.Equal(2, sheet.GetPageCount());
        // 45 rows of 15 points fit a Letter page; below page 1 the two title rows take 30 points: rows 46-88, 89-90.
        setup.PrintTitleRows = "$1:$2";
        Assert.Equal(3, sheet.GetPageCount());
        // The second content stream holds page 2: its first three shown strings are the two title
        // rows, values 0 and 1, then the value 45 from row 46.
        var page2 = Regex.Matches(Encoding.Latin1.GetString(book.ToPdf()), @"stream\n(.*?)\nendstream", RegexOptions.Singleline)[1].Groups[1].Value;
        Assert.Equal(["0", "1", "45"], Regex.Matches(page2, @"\((.*?)\) Tj").Take(3).Select(m => m.Groups[1].Value));
        setup.PrintTitleRows = null;
        setup.Orientation = PageOrientation.Landscape;
        Assert.Equal(3, sheet.GetPageCount());
        setup.AddRowBreak(10);
        setup.AddColumnBreak(3);
        // The breaks raise the count from 3 to 4, and GetRowBreaks returns the row indexes as
        // given.
        Assert.Equal(4, sheet.GetPageCount());
        Assert.Equal([10], setup.GetRowBreaks());
        setup.FitToPages(1, 1);
        // Fitting to one page wide and one tall overrides the breaks and gives a single page.
        Assert.Equal((true, 1, 1, 1), (setup.IsFitToPages, setup.FitToPagesWide, setup.FitToPagesTall, sheet.GetPageCount()));
        setup.ClearBreaks();
        setup.Scale = 50;
        // Setting Scale turns fit-to-pages off, and at 50% with the breaks cleared the sheet takes
        // 2 pages.
        Assert.Equal((false, 2), (setup.IsFitToPages, sheet.GetPageCount()));
        setup.Margins = new PageMargins(1, 1, 2, 2, 0.5, 0.5);
        Assert.Equal(new PageMargins(1, 1, 2, 2, 0.5, 0.5), setup.Margins);
        setup.PrintArea = "A1:A5";
        // A print area of five rows fits on one page.
        Assert.Equal(1, sheet.GetPageCount());

        setup.PaperSize = 9;
        Assert.True(setup.IsPaperSizeDeclared);
        setup.ClearPaperSize();
        // After ClearPaperSize the size is no longer declared, and PaperSize reads back as 1.
        Assert.Equal((false, 1), (setup.IsPaperSizeDeclared, setup.PaperSize));
        setup.CenterHorizontally = true;
        setup.PrintTitleRows = "$1:$2";
        setup.PrintGridlines = true;
        setup.Order = PageOrder.OverThenDown;
        setup.PrintErrors = PrintErrors.Dash;
        setup.FirstPageNumber = 5;
        setup.PrintResolution = 300;
        Assert.Equal((true, false, "$1:$2", true, PageOrder.OverThenDown, PrintErrors.Dash, 5, 300),
            (setup.CenterHorizontally, setup.CenterVertically, setup.PrintTitleRows, setup.PrintGridlines, setup.Order,
                setup.PrintErrors, setup.FirstPageNumber, setup.PrintResolution));
        // Any declared setting makes IsDeclared true.
        Assert.True(setup.IsDeclared);

        Assert.Throws<ArgumentNullException>(() => setup.Margins = null!);
        // Null margins and undefined enum values are rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => setup.Orientation = (PageOrientation)7);
    }

    [Fact]
    public void HeadersFootersAndPicturesReadBackAndPrint()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        for (var row = 0; row < 60; row++) sheet[row, 0].Value = row;
        var setup = sheet.PageSetup;
        // &L, &C and &R start the left, centre and right sections; &P, &N and &A insert the page
        // number, page count and sheet name. The PDF shows &A printed as Sheet1.
        setup.Header = "&LQ3&RPage &P of &N";
        setup.DifferentFirst = true;
        setup.FirstHeader = "&CCover";
        setup.DifferentOddEven = true;
        setup.EvenFooter = "&CEven &A";
        Assert.Equal(("&LQ3&RPage &P of &N", true, "&CCover", true, "&CEven &A", null),
            (setup.Header, setup.DifferentFirst, setup.FirstHeader, setup.DifferentOddEven, setup.EvenFooter, setup.Footer));
        var pdf = Encoding.Latin1.GetString(book.ToPdf());
        // DifferentFirst makes page 1 print the first-page header, and DifferentOddEven makes even
        // pages print the even footer with &A expanded.
        Assert.Contains("(Cover)", pdf);
        Assert.Contains("(Even Sheet1)", pdf);
        setup.Header = null;
        Assert.Null(setup.Header);

        // The sheet's own rendered image, declared as PNG, serves as a header picture.
        var image = new SheetImage(sheet.RenderImage(), PictureFormat.Png);
        setup.SetHeaderFooterPicture(HeaderFooterSection.CenterHeader, image, 40, 20);
        Assert.Equal(image.Data, setup.GetHeaderFooterPicture(HeaderFooterSection.CenterHeader));
        Assert.Null(setup.GetHeaderFooterPicture(HeaderFooterSection.LeftFooter));
        // Removing returns true only while a picture is set for that section.
        Assert.True(setup.RemoveHeaderFooterPicture(HeaderFooterSection.CenterHeader));
        Assert.False(setup.RemoveHeaderFooterPicture(HeaderFooterSection.CenterHeader));
        // A zero size argument is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => setup.SetHeaderFooterPicture(HeaderFooterSection.LeftHeader, image, 0, 20));
    }
}
