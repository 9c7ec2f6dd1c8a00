/*
 * Checks PDF and image export. Pages are counted by rendering the PDF with poppler's pdftoppm, and
 * image sizes are read straight from the PNG and BMP headers.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Calteto.Sheets.IO;

namespace Calteto.Sheets.Tests;

/// <summary>PDF and image export (J07, J08).</summary>
public class ExportTests
{
    /// <summary>The number of pages poppler's pdftoppm renders from the document; -1 when it cannot open it.</summary>
    private static int RenderedPages(byte[] pdf, string password = "")
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, "in.pdf"), pdf);
        // -upw passes the user password, and -r 10 renders at 10 dpi. Each page is written as a
        // page*.png file in the temporary directory, and the method counts those files.
        using var run = Process.Start("pdftoppm", ["-upw", password, "-r", "10", "-png", Path.Combine(dir, "in.pdf"), Path.Combine(dir, "page")]);
        run.WaitForExit();
        return run.ExitCode == 0 ? Directory.GetFiles(dir, "page*.png").Length : -1;
    }

    [Fact]
    public void TwoSheetsExportToPdfFileAndBytes()
    {
        using var book = new Workbook();
        book.Sheets[0][0, 0].Value = "North";
        var south = book.Sheets.Add("South");
        for (var row = 0; row < 100; row++) south[row, 0].Value = row;
        // A hundred rows in South fill three pages and Sheet1's single cell fills one, so the
        // whole book exports four pages.
        Assert.Equal(3, south.GetPageCount());
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        book.SavePdf(path);
        Assert.Equal(4, RenderedPages(File.ReadAllBytes(path)));
        File.Delete(path);

        // Pages 2-3 of the four give two pages, and a reversed range is rejected.
        var pdf = book.ToPdf(new PdfOptions { Title = "Q3", PageRange = "2-3" });
        Assert.Equal(2, RenderedPages(pdf));
        Assert.Equal(1, RenderedPages(book.ToPdf(new PdfOptions { SheetNames = ["Sheet1"] })));
        Assert.Throws<CaltetoException>(() => book.ToPdf(new PdfOptions { PageRange = "3-1" }));

        // With a user password set, pdftoppm fails on the wrong one and renders all four pages
        // with the right one.
        var locked = book.ToPdf(new PdfOptions { UserPassword = "open", OwnerPassword = "owner", AllowCopy = false });
        Assert.Equal(-1, RenderedPages(locked, "wrong"));
        Assert.Equal(4, RenderedPages(locked, "open"));
    }

    [Fact]
    public void SheetAndRangeRenderToImages()
    {
        using var book = new Workbook();
        var sheet = book.Sheets[0];
        sheet[0, 0].Value = "a";
        sheet[1, 2].Value = "c";
        // The used range A1:C2 lays out 192 × 40 pixels; PNG keeps its size in IHDR.
        var png = sheet.RenderImage(ImageFormat.Png, new ImageOptions { Scale = 2 });
        Assert.Equal((384, 80), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        // BMP stores width and height as little-endian integers at bytes 18 and 22. With the width
        // fixed at 96, the height comes out at 40.
        var bmp = sheet["B2:D5"].RenderImage(ImageFormat.Bmp, new ImageOptions { WidthInPixels = 96 });
        Assert.Equal((96, 40), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22)));
    }
}
