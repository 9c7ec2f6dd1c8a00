/*
 * Tests creating, opening and saving workbooks through file paths, streams, byte arrays and async
 * calls. The formats covered are xlsx, csv, ods, pdf, tiff and html, along with passwords and a
 * row-by-row streaming writer. The shared helpers serve other test classes too. TempFile gives
 * every file a fresh temporary folder, Bounds flattens a range into zero-based corners, and
 * OpenForeign builds a minimal xlsx by hand around raw worksheet and style XML.
 */
using System.IO.Compression;
using System.Text;
using Calteto.Sheets.IO;

namespace Calteto.Sheets.Tests;

/// <summary>Creating, opening and saving workbooks in their file formats (J01-J04, J06, J09).</summary>
public class WorkbookFileTests
{
    /// <summary>
    /// Each call creates a new calteto- prefixed temporary folder, so files from different tests
    /// and runs never collide.
    /// </summary>
    internal static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("calteto-").FullName, name);

    /// <summary>
    /// The order is first row, first column, last row, last column, all zero-based and inclusive.
    /// </summary>
    internal static (int, int, int, int) Bounds(CellRange? range) => (range!.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn);

    /// <summary>An .xlsx of one sheet as another program writes it (no model part): the worksheet's and the styles part's content.</summary>
    internal static Workbook OpenForeign(string worksheet, string styles = "")
    {
        // The package holds the root relationships, a workbook listing one sheet, the workbook's
        // relationships to the worksheet and styles parts, and those two parts wrapping the
        // caller's XML.
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // The archive is disposed before ToArray so that its central directory reaches the buffer.
        // Each writer is disposed to close its entry before the next one is created.
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, xml) in new[]
            {
                ("_rels/.rels", $"<Relationships xmlns=\"{rels}\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
                ("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{rels}\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + $"<Relationship Id=\"rId2\" Type=\"{rel}/styles\" Target=\"styles.xml\"/></Relationships>"),
                ("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\">{worksheet}</worksheet>"),
                ("xl/styles.xml", $"<styleSheet xmlns=\"{main}\">{styles}</styleSheet>"),
            })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(xml);
        return Workbook.Open(buffer.ToArray(), WorkbookFormat.Xlsx);
    }

    /// <summary>
    /// Writes values, styles and a merge to a second sheet, saves it, and inspects the raw XML of
    /// the saved package.
    /// </summary>
    [Fact]
    public void CreateWriteAndSave()
    {
        var path = TempFile("book.xlsx");
        using (var workbook = new Workbook())
        {
            // A new workbook already contains Sheet1, so Data is the second sheet and is saved as
            // sheet2.xml.
            var data = workbook.Sheets.Add("Data");
            data[0, 0].Value = "Name";
            // Assigning one value to a range fills every cell in it; C1 is cleared again below.
            data["B1:C1"].Value = 7.5;
            data.GetRange(1, 0, 1, 2).SetValues(new object?[,] { { "x", true, null } });
            data[0, 2].Clear();
            data[2, 0].Value = 45292;
            // Styles are immutable records, so the cell's style is replaced with a copy carrying a
            // custom date format and a bold font.
            data[2, 0].Style = data[2, 0].Style with { NumberFormat = "yyyy-mm-dd", Font = data[2, 0].Style.Font with { Bold = true } };
            data["A3:B3"].Merge();
            Assert.Equal(CellValue.Of(7.5), data[0, 1].Value);
            Assert.Equal(CellValue.Empty, data[0, 2].Value);
            // The array must match the range's shape, and a 1x1 array does not fit the 1x2 range
            // A1:B1.
            Assert.Throws<ArgumentException>(() => data["A1:B1"].SetValues(new CellValue[,] { { 1 } }));
            workbook.Save(path);
        }
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
        var sheetXml = new StreamReader(zip.GetEntry("xl/worksheets/sheet2.xml")!.Open()).ReadToEnd();
        // s="1" because style 0 is the default one.
        Assert.Contains("<c r=\"A3\" s=\"1\"><v>45292</v></c>", sheetXml);
        Assert.Contains("<mergeCells count=\"1\"><mergeCell ref=\"A3:B3\"/></mergeCells>", sheetXml);
        var styles = new StreamReader(zip.GetEntry("xl/styles.xml")!.Open()).ReadToEnd();
        // 164 is the first id for custom number formats in xlsx, and fontId 1 is the bold font
        // added after the default font 0.
        Assert.Contains("<numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd\"/>", styles);
        Assert.Contains("<xf numFmtId=\"164\" fontId=\"1\"", styles);
    }

    /// <summary>
    /// Saves four typed values and reopens them by path, checking sheet lookup, typed reads and
    /// errors. It then reads a csv file and a hand-built xlsx.
    /// </summary>
    [Fact]
    public void OpenAndRead()
    {
        var path = TempFile("read.xlsx");
        using (var workbook = new Workbook())
        {
            workbook.Sheets[0]["A1:B2"].SetValues(new CellValue[,] { { 3, "three" }, { false, CellValue.OfError(CellError.DivideByZero) } });
            workbook.Save(path);
        }
        using var opened = Workbook.Open(path);
        // Sheet lookup by name ignores case.
        Assert.True(opened.Sheets.TryGet("SHEET1", out var sheet));
        Assert.Equal(0, opened.Sheets.IndexOf("Sheet1"));
        Assert.Equal(3, sheet!["A1"].GetValue<int>());
        Assert.Equal("three", sheet[0, 1].GetValue<string>());
        Assert.Equal(CellValue.False, sheet[1, 0].Value);
        Assert.Equal("#DIV/0!", Assert.IsType<CellValue.Error>(sheet[1, 1].Value).Display);
        Assert.Equal((0, 0, 1, 1), Bounds(sheet.UsedRange));
        // Text cannot be read as an int.
        Assert.Throws<InvalidCastException>(() => sheet[0, 1].GetValue<int>());
        Assert.Throws<FileNotFoundException>(() => Workbook.Open(TempFile("missing.xlsx")));
        // The content starts with PK, as zip files do, yet the .csv extension still makes it read
        // as text.
        File.WriteAllText(path + ".csv", "PK,Name");
        using var csv = Workbook.Open(path + ".csv");
        Assert.Equal("PK", csv.Sheets[0][0, 0].GetValue<string>());

        // A1 uses the built-in format 14 and B1 the custom format yyyy-mm-dd. B1's formula has no
        // cached value, yet its text shows A1+1 = 45293 as 2024-01-02.
        using var foreign = OpenForeign("<sheetData><row r=\"1\"><c r=\"A1\" s=\"1\"><v>45292</v></c><c r=\"B1\" s=\"2\"><f>A1+1</f></c></row></sheetData>",
            "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd\"/></numFmts><cellXfs count=\"3\"><xf/><xf numFmtId=\"14\"/><xf numFmtId=\"164\"/></cellXfs>");
        Assert.Equal(("1/1/2024", "2024-01-02"), (foreign.Sheets[0][0, 0].FormattedText, foreign.Sheets[0][0, 1].FormattedText));
    }

    /// <summary>
    /// Round-trips one text cell through bytes, a stream and an async file save, and also checks
    /// the other export formats and cancellation.
    /// </summary>
    [Fact]
    public async Task BytesStreamsAndAsync()
    {
        using var workbook = new Workbook();
        workbook.Sheets[0][0, 0].Value = "round trip";
        using (var copy = Workbook.Open(workbook.ToByteArray(WorkbookFormat.Xlsx), WorkbookFormat.Xlsx))
            Assert.Equal("round trip", copy.Sheets[0][0, 0].GetValue<string>());
        // Pdf and Tiff are only checked for producing some bytes.
        Assert.All([WorkbookFormat.Pdf, WorkbookFormat.Tiff], format => Assert.NotEmpty(workbook.ToByteArray(format)));

        var stream = new MemoryStream();
        workbook.Save(stream, WorkbookFormat.Csv);
        // The stream must be rewound because saving leaves it positioned at its end.
        stream.Position = 0;
        using (var csv = Workbook.Open(stream, WorkbookFormat.Csv))
            Assert.Equal("round trip", csv.Sheets[0][0, 0].GetValue<string>());

        // The .ods extension selects the format for both saving and opening.
        var path = TempFile("async.ods");
        await workbook.SaveAsync(path);
        using (var opened = await Workbook.OpenAsync(path))
            Assert.Equal("round trip", opened.Sheets[0][0, 0].GetValue<string>());
        // An already-cancelled token makes OpenAsync fail, and ThrowsAnyAsync also accepts derived
        // exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Workbook.OpenAsync(path, null, new CancellationToken(true)));
    }

    /// <summary>
    /// Encrypts a workbook with a password, both to a file and to bytes, and opens it again with
    /// the right password, without one, and with the wrong one.
    /// </summary>
    [Fact]
    public void PasswordOnSaveAndOpen()
    {
        var path = TempFile("secret.xlsx");
        using (var workbook = new Workbook())
        {
            workbook.Sheets[0][0, 0].Value = 42;
            workbook.Save(path, new SaveOptions { Password = "pa55" });
            // An empty password is rejected.
            Assert.Throws<ArgumentException>(() => workbook.Save(path, new SaveOptions { Password = "" }));
            var bytes = workbook.ToByteArray(WorkbookFormat.Xlsx, new SaveOptions { Password = "b" });
            using var fromBytes = Workbook.Open(bytes, WorkbookFormat.Xlsx, new OpenOptions { Password = "b" });
            Assert.Equal(42, fromBytes.Sheets[0][0, 0].GetValue<int>());
        }
        // Opening the encrypted file with no password or a wrong one throws CaltetoIoException.
        Assert.Throws<CaltetoIoException>(() => Workbook.Open(path));
        Assert.Throws<CaltetoIoException>(() => Workbook.Open(path, new OpenOptions { Password = "wrong" }));
        using var opened = Workbook.Open(path, new OpenOptions { Password = "pa55" });
        Assert.Equal(42, opened.Sheets[0][0, 0].GetValue<int>());
    }

    /// <summary>
    /// Saves one sheet as csv with custom options and as html, both with a separate stylesheet and
    /// as a single file.
    /// </summary>
    [Fact]
    public void CsvAndHtml()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets.Add("Out");
        sheet["A1:B2"].SetValues(new CellValue[,] { { "a;b", 1.5 }, { true, "plain" } });
        var csv = TempFile("out.csv");
        // Raw values skip formatting, giving 1.5 and TRUE. The cell containing the delimiter is
        // quoted, rows end with CRLF, and the file starts with a UTF-8 BOM.
        workbook.SaveCsv(csv, new CsvOptions { SheetName = "Out", Delimiter = ';', Values = CsvValues.Raw, Utf8Bom = true });
        Assert.Equal("\uFEFF\"a;b\";1.5\r\nTRUE;plain\r\n", Encoding.UTF8.GetString(File.ReadAllBytes(csv)));
        // A sheet name that does not exist is rejected.
        Assert.Throws<ArgumentException>(() => workbook.SaveCsv(csv, new CsvOptions { SheetName = "Nope" }));

        var page = TempFile("page.html");
        // By default the page links a .css file of the same name written beside it. SingleFile
        // inlines the styles and writes no .css.
        workbook.SaveHtml(page);
        Assert.Contains("href=\"page.css\"", File.ReadAllText(page));
        Assert.True(File.Exists(Path.ChangeExtension(page, ".css")));
        var single = TempFile("single.html");
        workbook.SaveHtml(single, new HtmlOptions { SingleFile = true });
        Assert.Contains("<td>plain</td>", File.ReadAllText(single));
        Assert.False(File.Exists(Path.ChangeExtension(single, ".css")));
    }

    /// <summary>
    /// Writes a sheet row by row with StreamWorkbook, checks its ordering and argument rules, and
    /// reads the finished file back.
    /// </summary>
    [Fact]
    public void StreamingWriter()
    {
        var path = TempFile("stream.xlsx");
        using (var writer = new StreamWorkbook(path))
        {
            // Styles are registered up front and referred to by the returned index, and starting a
            // row before any sheet throws.
            var money = writer.AddStyle(new StreamStyle { NumberFormat = "0.00", Bold = true });
            Assert.Throws<InvalidOperationException>(() => writer.StartRow(0));
            writer.StartSheet("Big");
            for (var row = 0; row < 3; row++)
                writer.StartRow(row).AddText("r" + row).AddNumber(row * 2.5, money).SetFormula(3, "=B3*2", 10, 0).SetFormula(4, "=D1+1").Commit();
            // Style index 99 was never registered.
            Assert.Throws<ArgumentOutOfRangeException>(() => writer.StartRow(3).AddNumber(1, 99));
            var last = writer.StartRow(3).AddText("r3");
            // An empty formula is rejected and B4 stays empty, while C4 still receives kept.
            Assert.Throws<ArgumentException>(() => last.SetFormula(1, ""));
            last.SetText(2, "kept").Commit();
            writer.Finish();
        }
        using var opened = Workbook.Open(path);
        var sheet = opened.Sheets["Big"];
        // The used range spans rows 0-3 and columns A-E.
        Assert.Equal((0, 0, 3, 4), Bounds(sheet.UsedRange));
        Assert.Equal(("", "kept"), (sheet[3, 1].FormattedText, sheet[3, 2].FormattedText));
        Assert.Equal(5.0, sheet[2, 1].GetValue<double>());
        Assert.Equal(10.0, sheet[0, 3].GetValue<double>());
        Assert.Equal(11.0, sheet[2, 4].GetValue<double>());
    }
}
