// A stand-in for the native calteto engine: the page setup, headers, footers and page breaks a
// worksheet keeps (native/part1.md §P, part2.md §N).
namespace Calteto.Engine;

public sealed partial class Sheet
{
    public PageSetup Page { get; set; } = new();
}

/// <summary>One picture of a header or footer corner (LH, CH, RH, LF, CF, RF).</summary>
public sealed class HeaderFooterPicture
{
    public byte[] Data { get; set; } = [];
    public string Format { get; set; } = "png";
    public double Width { get; set; }
    public double Height { get; set; }
}

public sealed class PageSetup
{
    /// <summary>Set by every setter of this class's exports (calteto_has_page_setup).</summary>
    public bool Declared { get; set; }
    public bool Landscape { get; set; }
    /// <summary>The OOXML paper code, or null when none was declared (Letter is used).</summary>
    public int? PaperSize { get; set; }
    public int Scale { get; set; } = 100;
    public bool FitToPage { get; set; }
    public int FitWidth { get; set; } = 1;
    public int FitHeight { get; set; } = 1;
    /// <summary>Inches: left, right, top, bottom, header, footer.</summary>
    public double[] Margins { get; set; } = [0.7, 0.7, 0.75, 0.75, 0.3, 0.3];
    public bool CenterHorizontally { get; set; }
    public bool CenterVertically { get; set; }
    /// <summary>"A1:B2", several areas comma-separated, or null.</summary>
    public string? PrintArea { get; set; }
    public string? TitleRows { get; set; }
    public string? TitleColumns { get; set; }
    public bool Gridlines { get; set; }
    public bool Headings { get; set; }
    public bool OverThenDown { get; set; }
    public bool BlackAndWhite { get; set; }
    public bool Draft { get; set; }
    public int Errors { get; set; }
    public int Comments { get; set; }
    /// <summary>0 = automatic.</summary>
    public int FirstPageNumber { get; set; }
    public int Resolution { get; set; } = 600;
    public string? Header { get; set; }
    public string? Footer { get; set; }
    public bool DifferentFirst { get; set; }
    public string? FirstHeader { get; set; }
    public string? FirstFooter { get; set; }
    public bool DifferentOddEven { get; set; }
    public string? EvenHeader { get; set; }
    public string? EvenFooter { get; set; }
    public Dictionary<string, HeaderFooterPicture> Pictures { get; set; } = [];
    /// <summary>Rows with a manual break above them, ascending.</summary>
    public List<int> RowBreaks { get; set; } = [];
    /// <summary>Columns with a manual break left of them, ascending.</summary>
    public List<int> ColumnBreaks { get; set; } = [];

    /// <summary>The paper's width and height in points, for the stored orientation.</summary>
    public (double Width, double Height) PaperPoints()
    {
        var (w, h) = PaperSize switch
        {
            3 => (792.0, 1224.0),
            4 => (1224.0, 792.0),
            5 => (612.0, 1008.0),
            6 => (396.0, 612.0),
            7 => (522.0, 756.0),
            8 => (842.0, 1191.0),
            9 or 10 => (595.0, 842.0),
            11 => (420.0, 595.0),
            12 => (709.0, 1001.0),
            13 => (499.0, 709.0),
            _ => (612.0, 792.0),
        };
        return Landscape ? (h, w) : (w, h);
    }
}
