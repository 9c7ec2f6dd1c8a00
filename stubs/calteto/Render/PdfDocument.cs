// A stand-in for the native calteto engine: a minimal PDF 1.4 writer. Pages carry lines of text in
// the standard Type1 Helvetica (WinAnsi), optionally thin lines; the document carries Title and
// Author metadata and an optional outline (one bookmark per chosen page). With a password it is
// encrypted by the standard security handler (revision 3, 128-bit RC4).
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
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
    /// <summary>The password that opens the file; with it or an owner password the file is encrypted.</summary>
    public string? UserPassword { get; set; }
    /// <summary>The password that lifts the permissions; without one the user password serves.</summary>
    public string? OwnerPassword { get; set; }
    public bool AllowPrint { get; set; } = true;
    public bool AllowCopy { get; set; } = true;
    public bool AllowModify { get; set; } = true;

    /// <summary>The file key while an encrypted file is written; null writes in the clear.</summary>
    private byte[]? _key;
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
        var id = Guid.NewGuid().ToByteArray();
        var encrypt = UserPassword is null && OwnerPassword is null ? null : Encrypt(id);
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R" + (_bookmarks.Count > 0 ? " /Outlines 5 0 R /PageMode /UseOutlines" : "") + " >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', _pages.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {_pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Producer " + TextString("calteto stand-in", 4) + (Title is null ? "" : " /Title " + TextString(Title, 4))
                + (Author is null ? "" : " /Author " + TextString(Author, 4)) + " >>",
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
            var content = Seal(7 + 2 * i, Latin1(page.Content.ToString()));
            objects.Add($"<< /Length {content.Length} >>\nstream\n{string.Concat(content.Select(b => (char)b))}\nendstream");
        }
        for (var i = 0; i < _bookmarks.Count; i++)
        {
            var self = firstBookmark + i;
            objects.Add($"<< /Title {TextString(_bookmarks[i].Title, self)} /Parent 5 0 R"
                + (i > 0 ? $" /Prev {self - 1} 0 R" : "") + (self < lastBookmark ? $" /Next {self + 1} 0 R" : "")
                + $" /Dest [{6 + 2 * _pages.IndexOf(_bookmarks[i].Page)} 0 R /Fit] >>");
        }
        if (encrypt is not null) objects.Add(encrypt);
        _key = null;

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
        var hexId = Convert.ToHexString(id);
        Write(table.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 4 0 R /ID [<{hexId}> <{hexId}>]")
            .Append(encrypt is null ? "" : $" /Encrypt {objects.Count} 0 R").Append(" >>\n")
            .Append($"startxref\n{xref}\n%%EOF\n").ToString());
        return pdf.ToArray();
    }

    /// <summary>A PDF number: plain decimal notation, at most three decimals.</summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Each character as one byte (WinAnsi agrees with Latin-1 on the printable range; others become '?').</summary>
    private static byte[] Latin1(string text) => [.. text.Select(ch => ch <= 0xFF ? (byte)ch : (byte)'?')];

    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");

    /// <summary>A text string of object <paramref name="number"/> for metadata and bookmarks: UTF-16BE with its byte-order mark, in hex.</summary>
    private string TextString(string text, int number) =>
        "<" + Convert.ToHexString(Seal(number, [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)])) + ">";

    /// <summary>The padding that fills a password to 32 bytes.</summary>
    private static readonly byte[] Padding = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");

    /// <summary>Sets the file key for <paramref name="id"/> and returns the encryption dictionary (O, U and P).</summary>
    private string Encrypt(byte[] id)
    {
        // Bits 7-8 and 13-32 are set as the format requires; the others grant print, modify and copy.
        int permissions = unchecked((int)0xFFFFF0C0) | (AllowPrint ? 4 | 2048 : 0)
            | (AllowModify ? 8 | 32 | 256 | 1024 : 0) | (AllowCopy ? 16 | 512 : 0);
        var owner = Hash(Padded(OwnerPassword ?? UserPassword), 50);
        var o = Padded(UserPassword);
        for (var i = 0; i <= 19; i++) o = Rc4([.. owner.Select(b => (byte)(b ^ i))], o);
        var p = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(p, permissions);
        _key = Hash([.. Padded(UserPassword), .. o, .. p, .. id], 50);
        var u = MD5.HashData([.. Padding, .. id]);
        for (var i = 0; i <= 19; i++) u = Rc4([.. _key.Select(b => (byte)(b ^ i))], u);
        return $"<< /Filter /Standard /V 2 /R 3 /Length 128 /O <{Convert.ToHexString(o)}> "
            + $"/U <{Convert.ToHexString(u)}{new string('0', 32)}> /P {permissions} >>";
    }

    private static byte[] Padded(string? password) => [.. Encoding.Latin1.GetBytes(password ?? "").Concat(Padding).Take(32)];

    /// <summary>MD5 of the data, then <paramref name="rounds"/> more times of the digest.</summary>
    private static byte[] Hash(byte[] data, int rounds)
    {
        var digest = MD5.HashData(data);
        for (var i = 0; i < rounds; i++) digest = MD5.HashData(digest);
        return digest;
    }

    /// <summary>The bytes of object <paramref name="number"/>, encrypted with its own key when the file is.</summary>
    private byte[] Seal(int number, byte[] data) =>
        _key is null ? data : Rc4(MD5.HashData([.. _key, (byte)number, (byte)(number >> 8), (byte)(number >> 16), 0, 0]), data);

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (var i = 0; i < 256; i++) s[i] = (byte)i;
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var result = new byte[data.Length];
        for (int k = 0, i = 0, j = 0; k < data.Length; k++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            result[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
        }
        return result;
    }
}
