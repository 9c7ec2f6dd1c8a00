// A stand-in for the native calteto engine: the plain renderer. A PDF gets one page per printed page
// of each exported sheet, carrying the cells' text (after the title rows and columns it repeats) and
// the header and footer text; sheet and range images are blank images of the layout's size (SVG
// carries the cells' text).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static class Printer
{
    private const double FontSize = 10;

    /// <summary>
    /// The PDF of a workbook under the options of PdfOptions.ToJson (null: every sheet, every page).
    /// Title, author, page range, sheet selection, fitTo, watermark, bookmarks, passwords and
    /// permissions are honoured; PDF/A is not claimed; font directories that do not exist fail with
    /// status 3.
    /// </summary>
    public static byte[] Pdf(Book book, JsonNode? options)
    {
        CheckFontDirectories(options);
        var doc = new PdfDocument
        {
            Title = (string?)options?["title"], Author = (string?)options?["author"],
            UserPassword = (string?)options?["userPassword"], OwnerPassword = (string?)options?["ownerPassword"],
            AllowPrint = (bool?)options?["allowPrint"] ?? true, AllowCopy = (bool?)options?["allowCopy"] ?? true,
            AllowModify = (bool?)options?["allowModify"] ?? true,
        };
        var tabs = SelectedTabs(book, options);
        var wanted = PageRange((string?)options?["pageRange"]);
        var watermark = (string?)options?["watermark"];
        var fit = (string?)options?["fitTo"];
        var bookmarks = options?["bookmarks"] is JsonValue flag && (bool)flag;
        var number = 0;
        foreach (var sheet in tabs)
        {
            var pages = Pagination.Pages(sheet);
            var marked = !bookmarks;
            for (var i = 0; i < pages.Count; i++)
            {
                if (wanted is not null && !wanted(++number)) continue;
                var page = Draw(doc, book, pages[i], i, pages.Count, fit);
                if (!string.IsNullOrEmpty(watermark))
                    page.Text(page.Width / 4, page.Height * 0.7, 60, watermark, 0.85, 45);
                if (!marked) doc.AddBookmark(sheet.Name, page);
                marked = true;
            }
        }
        // A document needs a page: nothing to print gives one blank Letter page.
        if (doc.PageCount == 0) doc.AddPage(612, 792);
        return doc.ToBytes();
    }

    private static void CheckFontDirectories(JsonNode? options)
    {
        foreach (var dir in options?["fontDirs"]?.AsArray() ?? [])
            if (!Directory.Exists((string?)dir)) throw Fail.Api($"font directory '{dir}' does not exist");
    }

    /// <summary>The tabs named by "sheets" (1-based) and "sheetNames", in tab order; all when neither is given.</summary>
    private static List<Sheet> SelectedTabs(Book book, JsonNode? options)
    {
        var numbers = options?["sheets"]?.AsArray();
        var names = options?["sheetNames"]?.AsArray();
        if (numbers is null && names is null) return [.. book.Sheets];
        var chosen = new HashSet<int>();
        foreach (var n in numbers ?? [])
            chosen.Add((int)n! - 1 is var i && i >= 0 && i < book.Sheets.Count ? i : throw Fail.Api($"there is no sheet {n}"));
        foreach (var name in names ?? [])
            chosen.Add(book.IndexOf((string)name!) is var i && i >= 0 ? i : throw Fail.Api($"there is no sheet named '{name}'"));
        return [.. chosen.Order().Select(i => book.Sheets[i])];
    }

    /// <summary>"1-3,5" → a test of 1-based page numbers; null or "all" → null (every page); bad text → status 3.</summary>
    private static Func<int, bool>? PageRange(string? text)
    {
        if (text is null || text.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)) return null;
        var spans = new List<(int From, int To)>();
        foreach (var part in text.Split(','))
        {
            var ends = part.Split('-');
            if (ends.Length > 2 || !int.TryParse(ends[0], out var from) || !int.TryParse(ends[^1], out var to) || from < 1 || to < from)
                throw Fail.Api($"'{text}' is not a page range such as \"1-3,5\" or \"all\"");
            spans.Add((from, to));
        }
        return n => spans.Any(s => n >= s.From && n <= s.To);
    }

    /// <summary>
    /// Draws page <paramref name="index"/> of <paramref name="total"/> pages of its sheet; a page
    /// larger than the printable area shrinks to its width (fit "width") or to fit whole ("page").
    /// </summary>
    private static PdfDocument.Page Draw(PdfDocument doc, Book book, PrintPage printPage, int index, int total, string? fit)
    {
        var (sheet, cells, scale, titleRows, titleColumns) = printPage;
        var setup = sheet.Page;
        var (width, height) = setup.PaperPoints();
        var m = setup.Margins;
        var page = doc.AddPage(width, height);
        if (cells.R2 >= cells.R1)
        {
            // The lines printed, ascending: the repeated titles (all before the page's cells), then the page's cells.
            int[] rows = [.. Pagination.Lines(titleRows), .. Pagination.Lines((cells.R1, cells.R2))];
            int[] columns = [.. Pagination.Lines(titleColumns), .. Pagination.Lines((cells.C1, cells.C2))];
            var xs = Offsets(0, columns.Length - 1, i => Pagination.ColumnWidth(sheet, columns[i]) * scale);
            var ys = Offsets(0, rows.Length - 1, i => Pagination.RowHeight(sheet, rows[i]) * scale);
            double roomWidth = width - (m[0] + m[1]) * 72, roomHeight = height - (m[2] + m[3]) * 72;
            var shrink = fit switch
            {
                "width" => Math.Min(1, roomWidth / xs[^1]),
                "page" => Math.Min(1, Math.Min(roomWidth / xs[^1], roomHeight / ys[^1])),
                _ => 1,
            };
            (scale, xs, ys) = (scale * shrink, [.. xs.Select(x => x * shrink)], [.. ys.Select(y => y * shrink)]);
            var left = setup.CenterHorizontally ? (width - xs[^1]) / 2 : m[0] * 72;
            var top = setup.CenterVertically ? (height - ys[^1]) / 2 : m[2] * 72;
            foreach (var (row, col, cell) in sheet.CellsIn(rows[0], columns[0], cells.R2, cells.C2))
            {
                int y = Array.BinarySearch(rows, row), x = Array.BinarySearch(columns, col);
                var text = Files.CellText(book, sheet, cell);
                if (x >= 0 && y >= 0 && text.Length > 0)
                    page.Text(left + xs[x] + 2 * scale, top + ys[y + 1] - 4 * scale, FontSize * scale, text);
            }
            if (setup.Gridlines)
            {
                foreach (var x in xs) page.Line(left + x, top, left + x, top + ys[^1]);
                foreach (var y in ys) page.Line(left, top + y, left + xs[^1], top + y);
            }
        }
        var number = (setup.FirstPageNumber != 0 ? setup.FirstPageNumber : 1) + index;
        var (header, footer) = setup.DifferentFirst && index == 0 ? (setup.FirstHeader, setup.FirstFooter)
            : setup.DifferentOddEven && number % 2 == 0 ? (setup.EvenHeader, setup.EvenFooter)
            : (setup.Header, setup.Footer);
        HeaderFooter(page, header, m[4] * 72 + FontSize, m, sheet.Name, number, total);
        HeaderFooter(page, footer, height - m[5] * 72, m, sheet.Name, number, total);
        return page;
    }

    /// <summary>The running sums 0, size(from), size(from)+size(from+1), … up to <paramref name="to"/>.</summary>
    private static double[] Offsets(int from, int to, Func<int, double> size)
    {
        var offsets = new double[to - from + 2];
        for (var i = from; i <= to; i++) offsets[i - from + 1] = offsets[i - from] + size(i);
        return offsets;
    }

    /// <summary>Draws the &amp;L, &amp;C and &amp;R sections of a header or footer on the baseline <paramref name="y"/>.</summary>
    private static void HeaderFooter(PdfDocument.Page page, string? text, double y, double[] margins, string sheetName, int number, int total)
    {
        if (string.IsNullOrEmpty(text)) return;
        var sections = new Dictionary<char, StringBuilder> { ['L'] = new(), ['C'] = new(), ['R'] = new() };
        var current = sections['C'];
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '&' || i + 1 == text.Length)
            {
                current.Append(text[i]);
                continue;
            }
            var code = char.ToUpperInvariant(text[++i]);
            switch (code)
            {
                case 'L' or 'C' or 'R': current = sections[code]; break;
                case '&': current.Append('&'); break;
                case 'P': current.Append(number); break;
                case 'N': current.Append(total); break;
                case 'A': current.Append(sheetName); break;
                case 'D': current.Append(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); break;
                case 'T': current.Append(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)); break;
                case '"': i = text.IndexOf('"', i + 1) is var end && end > 0 ? end : text.Length; break;
                case 'K': i += 6; break;
                default: while (i + 1 < text.Length && char.IsAsciiDigit(text[i + 1])) i++; break;
            }
        }
        foreach (var (key, section) in sections)
        {
            var s = section.ToString();
            if (s.Length == 0) continue;
            var textWidth = s.Length * FontSize * 0.5;
            var x = key switch
            {
                'L' => margins[0] * 72,
                'C' => (page.Width - textWidth) / 2,
                _ => page.Width - margins[1] * 72 - textWidth,
            };
            page.Text(x, y, FontSize, s);
        }
    }

    /// <summary>
    /// A sheet or range image under the options of ImageOptions.ToJson: the layout's size at 96 dpi
    /// times "scale", or "targetWidthPx" wide; a "page" renders that printed page at paper size.
    /// Raster formats are blank; SVG carries the cells' text.
    /// </summary>
    public static byte[] SheetImage(Book book, Sheet sheet, string format, JsonNode? options)
    {
        var scale = (double?)options?["scale"] ?? 1;
        if (!(scale > 0) || double.IsInfinity(scale)) throw Fail.Api($"the scale {scale} is not positive");
        var targetWidth = (int?)options?["targetWidthPx"];
        if (targetWidth < 1) throw Fail.Api($"the width {targetWidth} is below 1 pixel");
        CheckFontDirectories(options);
        const double px = 96 / 72.0;
        Area? cells;
        double naturalWidth, naturalHeight;
        if (options?["range"] is null && (int?)options?["page"] is { } pageNumber)
        {
            var pages = Pagination.Pages(sheet);
            cells = pageNumber >= 1 && pageNumber <= pages.Count ? pages[pageNumber - 1].Cells : null;
            (naturalWidth, naturalHeight) = sheet.Page.PaperPoints();
            (naturalWidth, naturalHeight) = (naturalWidth * px, naturalHeight * px);
        }
        else
        {
            var area = (string?)options?["range"] is { } range ? Pagination.Areas(range)[0]
                : sheet.UsedBounds() is { } u ? new Area(u.R1, u.C1, u.R2, u.C2) : new Area(0, 0, 0, 0);
            cells = area;
            naturalWidth = Enumerable.Range(area.C1, area.C2 - area.C1 + 1).Sum(c => Pagination.ColumnWidth(sheet, c)) * px;
            naturalHeight = Enumerable.Range(area.R1, area.R2 - area.R1 + 1).Sum(r => Pagination.RowHeight(sheet, r)) * px;
        }
        // Hidden rows and columns are 0 wide: a wholly hidden area still gives a 1-pixel image.
        (naturalWidth, naturalHeight) = (Math.Max(naturalWidth, 1), Math.Max(naturalHeight, 1));
        var width = targetWidth ?? Math.Max(1, (int)Math.Round(naturalWidth * scale));
        var zoom = width / naturalWidth;
        var height = Math.Max(1, (int)Math.Round(naturalHeight * zoom));
        if (format != "svg") return Images.Blank(format, width, height);

        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\">");
        svg.Append($"<rect width=\"{width}\" height=\"{height}\" fill=\"#ffffff\"/>");
        if (cells is { } a && a.R2 >= a.R1)
        {
            var xs = Offsets(a.C1, a.C2, c => Pagination.ColumnWidth(sheet, c) * px * zoom);
            var ys = Offsets(a.R1, a.R2, r => Pagination.RowHeight(sheet, r) * px * zoom);
            foreach (var (row, col, cell) in sheet.CellsIn(a.R1, a.C1, a.R2, a.C2))
            {
                var text = Files.CellText(book, sheet, cell).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                svg.Append(CultureInfo.InvariantCulture,
                    $"<text x=\"{xs[col - a.C1] + 3 * zoom:0.##}\" y=\"{ys[row - a.R1 + 1] - 5 * zoom:0.##}\" font-family=\"Helvetica, Arial, sans-serif\" font-size=\"{FontSize * px * zoom:0.##}\">{text}</text>");
            }
        }
        return Encoding.UTF8.GetBytes(svg.Append("</svg>").ToString());
    }
}
