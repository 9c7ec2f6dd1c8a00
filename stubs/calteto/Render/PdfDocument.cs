// A stand-in for the native calteto engine: a minimal PDF 1.4 writer. Pages carry lines of text in
// the standard Type1 Helvetica (WinAnsi), optionally thin lines; the document carries Title and
// Author metadata and an optional outline (one bookmark per chosen page).
using System.Globalization;
using System.Text;

namespace Calteto.Engine;

public sealed class PdfDocument
{
    /// <summary>One page; coordinates are points from the page's top-left corner.</summary>
    public sealed class Page(double width, double height)
    {
        public double Width => width;
        public double Height => height;
        internal StringBuilder Content { get; } = new();

        /// <summary>Text whose baseline starts at (x, y); gray 0 is black, 1 white; angle in degrees counter-clockwise.</summary>
        public void Text(double x, double y, double size, string text, double gray = 0, double angle = 0)
        {
            double c = Math.Cos(angle * Math.PI / 180), s = Math.Sin(angle * Math.PI / 180);
            Content.Append($"BT {F(gray)} g /F1 {F(size)} Tf {F(c)} {F(s)} {F(-s)} {F(c)} {F(x)} {F(height - y)} Tm (")
                .Append(Escape(text)).Append(") Tj ET\n");
        }

        public void Line(double x1, double y1, double x2, double y2, double gray = 0.5) =>
            Content.Append($"{F(gray)} G 0.5 w {F(x1)} {F(height - y1)} m {F(x2)} {F(height - y2)} l S\n");
    }

    private readonly List<Page> _pages = [];
    private readonly List<(string Title, Page Page)> _bookmarks = [];

    public string? Title { get; set; }
    public string? Author { get; set; }
    public int PageCount => _pages.Count;

    public Page AddPage(double width, double height)
    {
        var page = new Page(width, height);
        _pages.Add(page);
        return page;
    }

    public void AddBookmark(string title, Page page) => _bookmarks.Add((title, page));

    /// <summary>The file: catalog 1, page tree 2, font 3, info 4, outline root 5, then page and content pairs, then bookmarks.</summary>
    public byte[] ToBytes()
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R" + (_bookmarks.Count > 0 ? " /Outlines 5 0 R /PageMode /UseOutlines" : "") + " >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', _pages.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {_pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Producer (calteto stand-in)" + (Title is null ? "" : " /Title " + TextString(Title))
                + (Author is null ? "" : " /Author " + TextString(Author)) + " >>",
        };
        int firstBookmark = 6 + 2 * _pages.Count, lastBookmark = firstBookmark + _bookmarks.Count - 1;
        objects.Add(_bookmarks.Count == 0
            ? "<< /Type /Outlines /Count 0 >>"
            : $"<< /Type /Outlines /First {firstBookmark} 0 R /Last {lastBookmark} 0 R /Count {_bookmarks.Count} >>");
        for (var i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(page.Width)} {F(page.Height)}] "
                + $"/Resources << /Font << /F1 3 0 R >> >> /Contents {7 + 2 * i} 0 R >>");
            var content = page.Content.ToString();
            objects.Add($"<< /Length {Latin1(content).Length} >>\nstream\n{content}\nendstream");
        }
        for (var i = 0; i < _bookmarks.Count; i++)
        {
            var self = firstBookmark + i;
            objects.Add($"<< /Title {TextString(_bookmarks[i].Title)} /Parent 5 0 R"
                + (i > 0 ? $" /Prev {self - 1} 0 R" : "") + (self < lastBookmark ? $" /Next {self + 1} 0 R" : "")
                + $" /Dest [{6 + 2 * _pages.IndexOf(_bookmarks[i].Page)} 0 R /Fit] >>");
        }

        var pdf = new MemoryStream();
        void Write(string text) => pdf.Write(Latin1(text));
        Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Position;
        var table = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) table.Append($"{offset:D10} 00000 n \n");
        var id = Convert.ToHexString(Guid.NewGuid().ToByteArray());
        Write(table.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 4 0 R /ID [<{id}> <{id}>] >>\n")
            .Append($"startxref\n{xref}\n%%EOF\n").ToString());
        return pdf.ToArray();
    }

    /// <summary>A PDF number: plain decimal notation, at most three decimals.</summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Each character as one byte (WinAnsi agrees with Latin-1 on the printable range; others become '?').</summary>
    private static byte[] Latin1(string text) => [.. text.Select(ch => ch <= 0xFF ? (byte)ch : (byte)'?')];

    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");

    /// <summary>A text string for metadata and bookmarks: UTF-16BE with its byte-order mark, in hex.</summary>
    private static string TextString(string text) =>
        "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text)) + ">";
}
