// A stand-in for the native calteto engine: reading and writing workbook files.
// xlsx/xlsm/xltx/xltm: a minimal OOXML package plus the whole model as the part calteto/model.json;
// csv/tsv/txt: delimited text of one sheet; html/md: tables (with the model embedded); json: the
// model; other workbook formats: the stand-in's own package (a zip holding only the model part).
// A password encrypts the bytes with AES-GCM under a PBKDF2 key.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Calteto.Engine;

public static class Files
{
    public const string ModelPart = "calteto/model.json";
    private static readonly byte[] EncryptedMagic = "CALTETO-AES1"u8.ToArray();

    /// <summary>The format token of an extension or path: lower case, no dot, spelling variants folded.</summary>
    public static string Format(string extOrPath)
    {
        var ext = extOrPath.Contains('.') ? Path.GetExtension(extOrPath) : extOrPath;
        return ext.TrimStart('.').ToLowerInvariant() switch
        {
            "htm" => "html", "mht" => "mhtml", "jpg" => "jpeg", "tif" => "tiff", var e => e,
        };
    }

    private static bool IsOoxml(string format) => format is "xlsx" or "xlsm" or "xltx" or "xltm";

    /// <summary>The text of a cell as displayed: its value through its style's number format.</summary>
    public static string CellText(Book book, Sheet sheet, Cell cell) => FormulaTextExports.FormattedText(book, cell);

    // ---------- writing ----------

    /// <summary>
    /// The file bytes of the workbook in <paramref name="format"/> (save_bytes; html is one self-contained page,
    /// an image format renders the active sheet).
    /// </summary>
    public static byte[] Encode(Book book, string format) => Format(format) switch
    {
        "xlsx" or "xlsm" or "xltx" or "xltm" => Ooxml.Write(book, Format(format)),
        "csv" => Utf8(Delimited(book, book.SheetAt(book.ActiveSheet), ',', false)),
        "tsv" or "txt" => Utf8(Delimited(book, book.SheetAt(book.ActiveSheet), '\t', false)),
        "json" => Model.ToJson(book),
        "html" => Utf8(Html(book, null)),
        "md" => Utf8(Markdown(book)),
        "xls" or "xlsb" or "ods" or "ots" or "fods" or "xml" or "dif" or "dbf" or "mhtml" => OwnPackage(book),
        "pdf" => Printer.Pdf(book, null),
        ("svg" or "png" or "jpeg" or "gif" or "bmp" or "tiff") and var image => Printer.SheetImage(book, book.SheetAt(book.ActiveSheet), image, null),
        var f => throw Fail.Api($"the stand-in engine cannot write the format '{f}'"),
    };

    /// <summary>Writes the workbook to a path in the format of its extension, encrypted when a password is given.</summary>
    public static void Save(Book book, string path, string? password = null)
    {
        var format = Format(path);
        if (format == "html" && password is null)
        {
            SaveHtml(book, path, false);
            return;
        }
        var bytes = Encode(book, format);
        File.WriteAllBytes(path, password is null ? bytes : Encrypt(bytes, password));
    }

    /// <summary>An HTML page of every worksheet; without singleFile the stylesheet goes to &lt;name&gt;.css beside it.</summary>
    public static void SaveHtml(Book book, string path, bool singleFile)
    {
        if (singleFile)
        {
            File.WriteAllText(path, Html(book, null));
            return;
        }
        var css = Path.ChangeExtension(path, ".css");
        File.WriteAllText(css, Css);
        File.WriteAllText(path, Html(book, Path.GetFileName(css)));
    }

    /// <summary>
    /// Writes a copy of the workbook transformed for export: formulas replaced by their cached values,
    /// and/or every sheet or cell property whose name mentions comments or hyperlinks dropped.
    /// </summary>
    public static void SaveTransformed(Book book, string path, bool valuesOnly, bool skipComments, bool skipHyperlinks)
    {
        var root = JsonNode.Parse(Model.ToJson(book))!;
        void Skip(JsonObject o)
        {
            foreach (var name in o.Select(p => p.Key).ToList())
            {
                var lower = name.ToLowerInvariant();
                if ((skipComments && lower.Contains("comment")) || (skipHyperlinks && lower.Contains("hyperlink")))
                    o.Remove(name);
            }
        }
        foreach (var sheet in root["sheets"]!.AsArray().Select(s => s!.AsObject()))
        {
            Skip(sheet);
            if (valuesOnly) sheet.Remove("arrayGroups");
            if (sheet["cells"] is JsonObject cells)
                foreach (var cell in cells)
                {
                    Skip(cell.Value!.AsObject());
                    if (valuesOnly) cell.Value!.AsObject().Remove("formula");
                }
        }
        var copy = Model.FromJson<Book>(Encoding.UTF8.GetBytes(root.ToJsonString()));
        foreach (var sheet in copy.Sheets)
            foreach (var key in sheet.Cells.Where(c => c.Value.IsEmpty).Select(c => c.Key).ToList()) sheet.Cells.Remove(key);
        Save(copy, path);
    }

    /// <summary>One sheet as delimited text (RFC 4180 quoting, CRLF), raw values or displayed text.</summary>
    public static string Delimited(Book book, Sheet sheet, char delimiter, bool raw)
    {
        var text = new StringBuilder();
        foreach (var row in Grid(book, sheet, raw))
            text.AppendJoin(delimiter, row.Select(f => f.Text.IndexOfAny([delimiter, '"', '\r', '\n']) < 0 ? f.Text : "\"" + f.Text.Replace("\"", "\"\"") + "\"")).Append("\r\n");
        return text.ToString();
    }

    private const string Css = "table{border-collapse:collapse;margin-bottom:1em}td{border:1px solid #d0d0d0;padding:2px 6px}td.n{text-align:right}\n";

    private static string Html(Book book, string? cssFile)
    {
        var h = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Workbook</title>");
        h.Append(cssFile is null ? $"<style>{Css}</style>" : $"<link rel=\"stylesheet\" href=\"{WebUtility.HtmlEncode(cssFile)}\">");
        h.Append("</head><body>\n");
        foreach (var sheet in book.Sheets.Where(s => s.Type == "worksheet"))
        {
            h.Append($"<h2>{WebUtility.HtmlEncode(sheet.Name)}</h2>\n<table>\n");
            foreach (var row in Grid(book, sheet))
            {
                h.Append("<tr>");
                foreach (var (text, number) in row)
                    h.Append(number ? "<td class=\"n\">" : "<td>").Append(WebUtility.HtmlEncode(text)).Append("</td>");
                h.Append("</tr>\n");
            }
            h.Append("</table>\n");
        }
        // The model rides along so that opening the page reads the workbook back.
        h.Append("<script type=\"application/json\" id=\"calteto-model\">")
            .Append(Encoding.UTF8.GetString(Model.ToJson(book))).Append("</script>\n</body></html>\n");
        return h.ToString();
    }

    private static string Markdown(Book book)
    {
        var m = new StringBuilder();
        foreach (var sheet in book.Sheets.Where(s => s.Type == "worksheet"))
        {
            m.Append("## ").Append(sheet.Name).Append("\n\n");
            var rows = Grid(book, sheet).ToList();
            if (rows.Count == 0) rows.Add([("", false)]);
            for (var i = 0; i < rows.Count; i++)
            {
                m.Append('|').AppendJoin("", rows[i].Select(f => " " + f.Text.Replace("|", "\\|").Replace("\n", " ") + " |")).Append('\n');
                if (i == 0) m.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", rows[i].Count))).Append('\n');
            }
            m.Append('\n');
        }
        return m.Append("<!-- calteto-model:").Append(Convert.ToBase64String(Model.ToJson(book))).Append(" -->\n").ToString();
    }

    /// <summary>The rows 1..last used of a sheet, columns A..last used: each cell's displayed (or raw) text and whether it is a number.</summary>
    private static IEnumerable<List<(string Text, bool Number)>> Grid(Book book, Sheet sheet, bool raw = false)
    {
        if (sheet.UsedBounds() is not { } b) yield break;
        for (var r = 0; r <= b.R2; r++)
        {
            var row = new List<(string, bool)>();
            for (var c = 0; c <= b.C2; c++)
                row.Add(sheet.Find(r, c) is { } cell ? (raw ? cell.Value.Display : CellText(book, sheet, cell), cell.Value.Kind == Kind.Number) : ("", false));
            yield return row;
        }
    }

    private static byte[] OwnPackage(Book book)
    {
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            Ooxml.Add(zip, ModelPart, Model.ToJson(book));
        return buffer.ToArray();
    }

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    // ---------- reading ----------

    /// <summary>Reads a workbook from file bytes; the content decides where it can, else the format.</summary>
    public static Book Decode(byte[] data, string format, string? password)
    {
        format = Format(format);
        if (data.AsSpan().StartsWith(EncryptedMagic))
        {
            if (password is null) throw Fail.Io("the file is encrypted: open it with its password");
            data = Decrypt(data, password);
        }
        try
        {
            if (data.AsSpan().StartsWith("PK\x03\x04"u8))
            {
                using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
                var book = zip.GetEntry(ModelPart) is { } part ? Model.FromJson<Book>(Ooxml.ReadAll(part)) : Ooxml.Read(zip);
                book.Signatures = Signing.Verify(zip);
                return book;
            }
            var text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            switch (format)
            {
                case "json":
                    return Model.FromJson<Book>(Encoding.UTF8.GetBytes(text));
                case "csv":
                    return ReadDelimited(text, ',');
                case "tsv" or "txt":
                    return ReadDelimited(text, '\t');
                case "html" or "mhtml":
                    var start = text.IndexOf("id=\"calteto-model\">", StringComparison.Ordinal);
                    if (start < 0) break;
                    start = text.IndexOf('>', start) + 1;
                    return Model.FromJson<Book>(Encoding.UTF8.GetBytes(text[start..text.IndexOf("</script>", start, StringComparison.Ordinal)]));
                case "md":
                    var at = text.LastIndexOf("<!-- calteto-model:", StringComparison.Ordinal);
                    if (at < 0) break;
                    at += "<!-- calteto-model:".Length;
                    return Model.FromJson<Book>(Convert.FromBase64String(text[at..text.IndexOf(" -->", at, StringComparison.Ordinal)]));
            }
        }
        catch (Exception e) when (e is not Fail)
        {
            throw Fail.Io($"cannot read the {format} content: {e.Message}");
        }
        throw Fail.Io($"the stand-in engine cannot read this {format} content");
    }

    private static Book ReadDelimited(string text, char delimiter)
    {
        var book = Book.CreateBlank();
        var sheet = book.Sheets[0];
        int row = 0, col = 0, i = 0;
        var field = new StringBuilder();
        bool quoted = false, any = false;
        void Flush()
        {
            var s = field.ToString();
            if (!quoted && s.Length > 0)
                sheet.SetValue(row, col, double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? Value.Of(d)
                    : s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? Value.Of(true)
                    : s.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ? Value.Of(false) : Value.Of(s));
            else if (s.Length > 0) sheet.SetValue(row, col, Value.Of(s));
            field.Clear();
            quoted = any = false;
        }
        while (i < text.Length)
        {
            var ch = text[i++];
            if (ch == '"' && !any) { quoted = any = true; while (i < text.Length) { ch = text[i++]; if (ch != '"') field.Append(ch); else if (i < text.Length && text[i] == '"') { field.Append('"'); i++; } else break; } }
            else if (ch == delimiter) { Flush(); col++; }
            else if (ch is '\r' or '\n') { if (ch == '\r' && i < text.Length && text[i] == '\n') i++; Flush(); row++; col = 0; }
            else { field.Append(ch); any = true; }
        }
        Flush();
        return book;
    }

    // ---------- encryption ----------

    /// <summary>magic | salt(16) | nonce(12) | tag(16) | AES-GCM ciphertext, keyed by PBKDF2-SHA256 of the password.</summary>
    public static byte[] Encrypt(byte[] plain, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(Key(password, salt), 16)) aes.Encrypt(nonce, plain, cipher, tag);
        return [.. EncryptedMagic, .. salt, .. nonce, .. tag, .. cipher];
    }

    public static byte[] Decrypt(byte[] data, string password)
    {
        var at = EncryptedMagic.Length;
        var salt = data.AsSpan(at, 16);
        var plain = new byte[data.Length - at - 44];
        try
        {
            using var aes = new AesGcm(Key(password, salt), 16);
            aes.Decrypt(data.AsSpan(at + 16, 12), data.AsSpan(at + 44), data.AsSpan(at + 28, 16), plain);
        }
        catch (CryptographicException)
        {
            throw Fail.Io("the password is wrong, or the file is damaged");
        }
        return plain;
    }

    private static byte[] Key(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 50_000, HashAlgorithmName.SHA256, 32);
}

/// <summary>The minimal OOXML spreadsheet package: writing (also used by the streaming writer) and reading.</summary>
public static class Ooxml
{
    public const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public const string Header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";

    public static string Escape(string s) => System.Security.SecurityElement.Escape(s);

    public static void Add(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
        s.Write(data);
    }

    private static void Add(ZipArchive zip, string name, string xml) => Add(zip, name, Encoding.UTF8.GetBytes(Header + xml));

    /// <summary>The worksheet part's opening, up to and including &lt;sheetData&gt;.</summary>
    public const string SheetStart = "<worksheet xmlns=\"" + Main + "\"><sheetData>";
    public const string SheetEnd = "</sheetData></worksheet>";

    /// <summary>One &lt;c&gt; element: strings inline, a formula with its cached value, style when nonzero.</summary>
    public static void WriteCell(StringBuilder x, int row, int col, Value value, string? formula, int style)
    {
        x.Append("<c r=\"").Append(Ref.Cell(row, col)).Append('"');
        if (style != 0) x.Append(" s=\"").Append(style).Append('"');
        var type = value.Kind switch
        {
            Kind.Text => formula is null ? "inlineStr" : "str",
            Kind.Bool => "b",
            Kind.Error => "e",
            _ => null,
        };
        if (type is not null) x.Append(" t=\"").Append(type).Append('"');
        x.Append('>');
        if (formula is not null) x.Append("<f>").Append(Escape(formula)).Append("</f>");
        if (type == "inlineStr") x.Append("<is><t xml:space=\"preserve\">").Append(Escape(value.Str ?? "")).Append("</t></is>");
        else if (value.Kind == Kind.Text) x.Append("<v>").Append(Escape(value.Str ?? "")).Append("</v>");
        else if (value.Kind != Kind.Blank) x.Append("<v>").Append(Escape(value.Kind == Kind.Bool ? value.Num != 0 ? "1" : "0" : value.Display)).Append("</v>");
        x.Append("</c>");
    }

    /// <summary>
    /// Writes every part but the worksheets: content types, relationships, workbook (sheets
    /// sheet1..n.xml in order, with their visibility), styles (xf 0 the default, xf i the i-th of
    /// <paramref name="styles"/>), and in a macro-enabled format the VBA project's bytes as xl/vbaProject.bin.
    /// </summary>
    public static void WritePackage(ZipArchive zip, string format, IReadOnlyList<(string Name, int Visibility)> sheets,
        int activeTab, bool date1904, IReadOnlyList<(string? NumberFormat, bool Bold, bool Italic)> styles, byte[]? vbaProject = null)
    {
        var main = format switch
        {
            "xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.main+xml",
            "xltx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.template.main+xml",
            "xltm" => "application/vnd.ms-excel.template.macroEnabled.main+xml",
            _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
        };
        var types = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"json\" ContentType=\"application/json\"/>"
            + $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{main}\"/>"
            + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        var rels = new StringBuilder($"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + $"<Relationship Id=\"rIdStyles\" Type=\"{Rel}/styles\" Target=\"styles.xml\"/>");
        if (vbaProject is not null && format is "xlsm" or "xltm")
        {
            types.Append("<Override PartName=\"/xl/vbaProject.bin\" ContentType=\"application/vnd.ms-office.vbaProject\"/>");
            rels.Append("<Relationship Id=\"rIdVba\" Type=\"http://schemas.microsoft.com/office/2006/relationships/vbaProject\" Target=\"vbaProject.bin\"/>");
            Add(zip, "xl/vbaProject.bin", vbaProject);
        }
        var book = new StringBuilder($"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\">")
            .Append(date1904 ? "<workbookPr date1904=\"1\"/>" : "<workbookPr/>")
            .Append($"<bookViews><workbookView activeTab=\"{activeTab}\"/></bookViews><sheets>");
        for (var i = 1; i <= sheets.Count; i++)
        {
            types.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            rels.Append($"<Relationship Id=\"rId{i}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
            var state = sheets[i - 1].Visibility switch { 1 => " state=\"hidden\"", 2 => " state=\"veryHidden\"", _ => "" };
            book.Append($"<sheet name=\"{Escape(sheets[i - 1].Name)}\" sheetId=\"{i}\"{state} r:id=\"rId{i}\"/>");
        }
        Add(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
        Add(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + $"<Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Add(zip, "xl/_rels/workbook.xml.rels", rels.Append("</Relationships>").ToString());
        Add(zip, "xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
        Add(zip, "xl/styles.xml", Styles(styles));
    }

    private static string Styles(IReadOnlyList<(string? NumberFormat, bool Bold, bool Italic)> styles)
    {
        var formats = styles.Select(s => s.NumberFormat).OfType<string>().Distinct().ToList();
        var x = new StringBuilder($"<styleSheet xmlns=\"{Main}\">");
        if (formats.Count > 0)
            x.Append($"<numFmts count=\"{formats.Count}\">").AppendJoin("", formats.Select((f, i) => $"<numFmt numFmtId=\"{164 + i}\" formatCode=\"{Escape(f)}\"/>")).Append("</numFmts>");
        x.Append("<fonts count=\"4\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font>"
            + "<font><i/><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><i/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + $"<cellXfs count=\"{styles.Count + 1}\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>");
        foreach (var (format, bold, italic) in styles)
        {
            var numFmt = format is null ? 0 : 164 + formats.IndexOf(format);
            x.Append($"<xf numFmtId=\"{numFmt}\" fontId=\"{(bold ? 1 : 0) + (italic ? 2 : 0)}\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/>");
        }
        return x.Append("</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>").ToString();
    }

    /// <summary>
    /// The workbook as a package: its worksheets' cells (with their number format, bold and italic) and merged
    /// cells, plus the whole model as calteto/model.json.
    /// </summary>
    public static byte[] Write(Book book, string format)
    {
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            var worksheets = book.Sheets.Where(s => s.Type == "worksheet").ToList();
            var styles = new List<(string? NumberFormat, bool Bold, bool Italic)>();
            var xfs = new Dictionary<int, int> { [0] = 0 };
            int Xf(int id)
            {
                if (xfs.TryGetValue(id, out var xf)) return xf;
                var style = Engine.Styles.Parse(book, id);
                bool Flag(string key) => style[key] is JsonValue v && v.TryGetValue(out bool on) && on;
                var code = Engine.Styles.NumberFormat(book, id);
                var entry = (code == "General" ? null : code, Flag("bold"), Flag("italic"));
                if (entry == (null, false, false)) return xfs[id] = 0;
                if (!styles.Contains(entry)) styles.Add(entry);
                return xfs[id] = styles.IndexOf(entry) + 1;
            }
            for (var i = 0; i < worksheets.Count; i++)
            {
                var x = new StringBuilder(SheetStart);
                var row = -1;
                foreach (var (key, cell) in worksheets[i].Cells)
                {
                    var (r, c) = Sheet.Unkey(key);
                    if (r != row)
                    {
                        if (row >= 0) x.Append("</row>");
                        x.Append("<row r=\"").Append(r + 1).Append("\">");
                        row = r;
                    }
                    WriteCell(x, r, c, cell.Value, cell.Formula, Xf(cell.Style));
                }
                if (row >= 0) x.Append("</row>");
                var merges = worksheets[i].Merges;
                if (merges.Count > 0) x.Append($"</sheetData><mergeCells count=\"{merges.Count}\">")
                    .AppendJoin("", merges.Select(m => $"<mergeCell ref=\"{Ref.Cell(m.R1, m.C1)}:{Ref.Cell(m.R2, m.C2)}\"/>")).Append("</mergeCells></worksheet>");
                else x.Append(SheetEnd);
                Add(zip, $"xl/worksheets/sheet{i + 1}.xml", x.ToString());
            }
            var active = Math.Max(0, worksheets.IndexOf(book.Sheets[book.ActiveSheet]));
            WritePackage(zip, format, worksheets.Select(s => (s.Name, s.Visibility)).ToList(), active, book.Date1904, styles, book.VbaProject);
            Add(zip, Files.ModelPart, Model.ToJson(book));
        }
        return buffer.ToArray();
    }

    public static byte[] ReadAll(ZipArchiveEntry entry) => ReadAll(entry.Open());

    /// <summary>The rest of a stream's bytes; the stream is disposed.</summary>
    public static byte[] ReadAll(Stream stream)
    {
        using var s = stream;
        var buffer = new MemoryStream();
        s.CopyTo(buffer);
        return buffer.ToArray();
    }

    internal static XElement Load(ZipArchive zip, string name)
        => XDocument.Parse(Encoding.UTF8.GetString(ReadAll(zip.GetEntry(name) ?? throw Fail.Io($"the package has no part {name}")))).Root!;

    internal static IEnumerable<XElement> All(XElement e, string name) => e.Descendants().Where(d => d.Name.LocalName == name);

    internal static string Resolve(string dir, string target)
        => target.StartsWith('/') ? target[1..] : Path.GetFullPath(Path.Combine("/" + dir, target))[1..];

    /// <summary>
    /// Reads a package without the model part: sheets, their cell values, formulas (those without a value calculated),
    /// number formats, bold, italic, quote prefix and merged cells, external content.
    /// </summary>
    public static Book Read(ZipArchive zip)
    {
        var workbookPath = All(Load(zip, "_rels/.rels"), "Relationship")
            .FirstOrDefault(r => ((string?)r.Attribute("Type"))?.EndsWith("/officeDocument") == true)?.Attribute("Target")?.Value ?? "xl/workbook.xml";
        workbookPath = Resolve("", workbookPath);
        var dir = Path.GetDirectoryName(workbookPath) ?? "";
        var rels = All(Load(zip, $"{dir}/_rels/{Path.GetFileName(workbookPath)}.rels"), "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => ((string)r.Attribute("Type")!, Resolve(dir, (string)r.Attribute("Target")!)));
        var shared = rels.Values.Where(r => r.Item1.EndsWith("/sharedStrings")).Select(r => zip.GetEntry(r.Item2) is null ? null : Load(zip, r.Item2))
            .FirstOrDefault() is { } sst ? All(sst, "si").Select(si => string.Concat(All(si, "t").Where(t => t.Parent?.Name.LocalName != "rPh").Select(t => t.Value))).ToList() : [];
        var workbook = Load(zip, workbookPath);
        var book = new Book
        {
            Date1904 = All(workbook, "workbookPr").Any(p => (string?)p.Attribute("date1904") is "1" or "true"),
        };
        var xfs = rels.Values.Where(r => r.Item1.EndsWith("/styles") && zip.GetEntry(r.Item2) is not null)
            .Select(r => ReadStyles(Load(zip, r.Item2), book)).FirstOrDefault() ?? [];
        foreach (var entry in All(workbook, "sheet"))
        {
            var (type, target) = rels[(string)entry.Attribute(XName.Get("id", Rel))!];
            var sheet = new Sheet
            {
                Name = (string)entry.Attribute("name")!,
                Type = type.EndsWith("/chartsheet") ? "chart" : "worksheet",
                Visibility = (string?)entry.Attribute("state") switch { "hidden" => 1, "veryHidden" => 2, _ => 0 },
            };
            book.AddSheet(sheet, book.Sheets.Count);
            if (sheet.Type == "worksheet") ReadCells(Load(zip, target), sheet, shared, xfs);
        }
        if (book.Sheets.Count == 0) throw Fail.Io("the workbook has no sheets");
        ExternalContent.Read(zip, workbook, rels, book);
        var activeTab = All(workbook, "workbookView").Select(v => (int?)v.Attribute("activeTab")).FirstOrDefault() ?? 0;
        book.ActiveSheet = Math.Clamp(activeTab, 0, book.Sheets.Count - 1);
        // As a spreadsheet does on load: formulas that come without a cached value get calculated.
        if (book.Sheets.Any(s => s.Cells.Values.Any(c => c.Formula is not null && c.Value.Kind == Kind.Blank))) Calc.Recalculate(book);
        return book;
    }

    /// <summary>The built-in number formats by numFmtId (their en-US forms).</summary>
    private static readonly Dictionary<int, string> BuiltInFormats = new()
    {
        [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00", [9] = "0%", [10] = "0.00%", [11] = "0.00E+00", [12] = "# ?/?",
        [13] = "# ??/??", [14] = "m/d/yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy", [18] = "h:mm AM/PM",
        [19] = "h:mm:ss AM/PM", [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yyyy h:mm", [37] = "#,##0 ;(#,##0)",
        [38] = "#,##0 ;[Red](#,##0)", [39] = "#,##0.00;(#,##0.00)", [40] = "#,##0.00;[Red](#,##0.00)", [45] = "mm:ss",
        [46] = "[h]:mm:ss", [47] = "mmss.0", [48] = "##0.0E+0", [49] = "@",
    };

    /// <summary>The style id of each cellXfs entry of a styles part: its number format (custom or built-in), bold, italic and quote prefix.</summary>
    private static List<int> ReadStyles(XElement styles, Book book)
    {
        IEnumerable<XElement> Children(string name) => styles.Elements().Where(e => e.Name.LocalName == name).Elements();
        bool Flag(XElement font, string name) => font.Elements().Any(e => e.Name.LocalName == name && (string?)e.Attribute("val") is null or "1" or "true");
        var formats = Children("numFmts").ToDictionary(f => (int)f.Attribute("numFmtId")!, f => (string)f.Attribute("formatCode")!);
        var fonts = Children("fonts").Select(f => (Bold: Flag(f, "b"), Italic: Flag(f, "i"))).ToList();
        return Children("cellXfs").Select(xf =>
        {
            var numFmt = (int?)xf.Attribute("numFmtId") ?? 0;
            var code = formats.GetValueOrDefault(numFmt) ?? BuiltInFormats.GetValueOrDefault(numFmt);
            var (bold, italic) = fonts.ElementAtOrDefault((int?)xf.Attribute("fontId") ?? 0);
            var quote = (string?)xf.Attribute("quotePrefix") is "1" or "true";
            if (code is null && !bold && !italic && !quote) return 0;
            var style = Engine.Styles.Parse(book, 0);
            if (code is not null) style["numberFormat"] = code;
            if (bold) style["bold"] = true;
            if (italic) style["italic"] = true;
            if (quote) style["quotePrefix"] = true;
            return Engine.Styles.Intern(book, style.ToJsonString());
        }).ToList();
    }

    private static void ReadCells(XElement worksheet, Sheet sheet, List<string> shared, List<int> xfs)
    {
        sheet.Merges.AddRange(All(worksheet, "mergeCell").SelectMany(m => Pagination.Areas((string)m.Attribute("ref")!)));
        foreach (var row in All(worksheet, "row"))
        {
            var r = ((int?)row.Attribute("r") ?? 1) - 1;
            var c = -1;
            foreach (var cell in row.Elements().Where(e => e.Name.LocalName == "c"))
            {
                (r, c) = cell.Attribute("r") is { } at ? Ref.ParseCell(at.Value) : (r, c + 1);
                var v = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value is { Length: > 0 } text ? text : null;
                var value = (string?)cell.Attribute("t") switch
                {
                    "s" when v is not null => Value.Of(shared[int.Parse(v, CultureInfo.InvariantCulture)]),
                    "inlineStr" => Value.Of(string.Concat(All(cell, "t").Select(t => t.Value))),
                    "str" => Value.Of(v ?? ""),
                    "b" => Value.Of(v is "1" or "true"),
                    "e" => Value.Error(Value.ErrorNames.FirstOrDefault(p => p.Value == v).Key is var code and > 0 ? code : 3),
                    _ when v is not null => Value.Of(double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)),
                    _ => Value.Blank,
                };
                var formula = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "f")?.Value;
                var style = (int?)cell.Attribute("s") is int s && s < xfs.Count ? xfs[s] : 0;
                if (value.Kind == Kind.Blank && string.IsNullOrEmpty(formula) && style == 0) continue;
                var stored = sheet.Touch(r, c);
                stored.Value = value;
                stored.Formula = string.IsNullOrEmpty(formula) ? null : formula;
                stored.Style = style;
            }
        }
    }
}
