namespace Calteto.Sheets;

/// <summary>
/// The print and page setup of one worksheet — a live view: every property
/// reads and writes the workbook immediately, so there is nothing to save
/// back.
/// </summary>
public sealed class PageSetup
{
    /// <summary>
    /// Only the sheet is kept. H and S are read again on every call, so this view never holds a
    /// handle or sheet index of its own.
    /// </summary>
    private readonly Sheet _sheet;

    internal PageSetup(Sheet sheet)
    {
        _sheet = sheet;
    }

    /// <summary>
    /// This is looked up on every call and not captured when the view is built.
    /// </summary>
    private Internal.NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>
    /// This is the sheet's Index at the moment of each call.
    /// </summary>
    private int S => _sheet.Index;

    /// <summary>True when the sheet declares a page setup.</summary>
    public bool IsDeclared =>
        Internal.CaltetoNative.HasPageSetup(H, S);

    /// <summary>Portrait or landscape printing.</summary>
    public PageOrientation Orientation
    {
        // The native flag is true for landscape. The setter below must keep the same mapping.
        get => Internal.CaltetoNative.IsPageLandscape(H, S)
            ? PageOrientation.Landscape
            : PageOrientation.Portrait;
        // An undefined enum value, such as one cast from an int, throws before anything is
        // written.
        set => Internal.CaltetoNative.SetPageOrientation(
            H,
            S,
            value switch
            {
                PageOrientation.Portrait => false,
                PageOrientation.Landscape => true,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(value), value, "unknown page orientation"),
            });
    }

    /// <summary>The OOXML paper-size code.</summary>
    public int PaperSize
    {
        get => Internal.CaltetoNative.PaperSize(H, S);
        set => Internal.CaltetoNative.SetPaperSize(H, S, value);
    }

    /// <summary>Whether a paper-size code was declared.</summary>
    public bool IsPaperSizeDeclared =>
        Internal.CaltetoNative.IsPaperSizeDeclared(H, S);

    /// <summary>Removes any declared paper size.</summary>
    public void ClearPaperSize() =>
        Internal.CaltetoNative.ClearPaperSize(H, S);

    /// <summary>The print scale in percent of normal size.</summary>
    public int Scale
    {
        get => Internal.CaltetoNative.PageScale(H, S);
        set => Internal.CaltetoNative.SetPageScale(H, S, value);
    }

    /// <summary>Fit the printed output onto a wide-by-tall page grid
    /// instead of scaling by percentage; 0 for a direction means "as many
    /// as needed".</summary>
    public void FitToPages(int wide, int tall) =>
        Internal.CaltetoNative.SetFitToPage(H, S, wide, tall);

    /// <summary>Whether printing fits a page grid rather than scaling by
    /// percentage.</summary>
    public bool IsFitToPages =>
        Internal.CaltetoNative.IsFitToPage(H, S);

    /// <summary>The page-grid width used for fit-to-page printing; 0 means
    /// as many as needed.</summary>
    public int FitToPagesWide =>
        Internal.CaltetoNative.FitToWidth(H, S);

    /// <summary>The page-grid height used for fit-to-page printing; 0 means
    /// as many as needed.</summary>
    public int FitToPagesTall =>
        Internal.CaltetoNative.FitToHeight(H, S);

    /// <summary>The page margins in inches and the header/footer
    /// distances.</summary>
    public PageMargins Margins
    {
        get
        {
            // left, right, top, bottom, header, footer
            double[] m = Internal.CaltetoNative.PageMargins(H, S);
            // The native call returns six margins in a fixed order: left, right, top, bottom,
            // header, footer. Shifting an index would silently swap two margins.
            return new PageMargins(m[0], m[1], m[2], m[3], m[4], m[5]);
        }
        set
        {
            // A null value throws here, before the native call.
            ArgumentNullException.ThrowIfNull(value);
            Internal.CaltetoNative.SetPageMargins(
                H, S, value.Left, value.Right,
                value.Top, value.Bottom,
                value.Header, value.Footer);
        }
    }

    /// <summary>Horizontal centering when printed.</summary>
    public bool CenterHorizontally
    {
        // PrintCentered returns a pair: [0] is horizontal and [1] is vertical. Any nonzero entry
        // counts as true.
        get => Internal.CaltetoNative.PrintCentered(H, S)[0] != 0;
        // The native setter takes both flags at once. This reads the current vertical flag and
        // writes it back unchanged, so setting one direction keeps the other.
        set => Internal.CaltetoNative.SetPrintCentered(
            H, S, value, CenterVertically);
    }

    /// <summary>Vertical centering when printed.</summary>
    public bool CenterVertically
    {
        get => Internal.CaltetoNative.PrintCentered(H, S)[1] != 0;
        // This mirrors CenterHorizontally. The current horizontal flag is re-read and passed
        // through.
        set => Internal.CaltetoNative.SetPrintCentered(
            H, S, CenterHorizontally, value);
    }

    /// <summary>The print area (A1:B2) — several areas are comma
    /// separated; null clears.</summary>
    public string? PrintArea
    {
        get => Internal.CaltetoNative.PrintArea(H, S);
        set => Internal.CaltetoNative.SetPrintArea(H, S, value);
    }

    /// <summary>Rows repeated at the top of every printed page ("$1:$2");
    /// null clears.</summary>
    public string? PrintTitleRows
    {
        get => Internal.CaltetoNative.PrintTitleRows(H, S);
        set => Internal.CaltetoNative.SetPrintTitleRows(H, S, value);
    }

    /// <summary>Columns repeated at the left of every printed page; null
    /// clears.</summary>
    public string? PrintTitleColumns
    {
        get => Internal.CaltetoNative.PrintTitleColumns(H, S);
        set => Internal.CaltetoNative.SetPrintTitleColumns(H, S, value);
    }

    /// <summary>Gridlines printed.</summary>
    public bool PrintGridlines
    {
        get => Internal.CaltetoNative.PrintGridlines(H, S);
        set => Internal.CaltetoNative.SetPrintGridlines(H, S, value);
    }

    /// <summary>Row and column headings printed.</summary>
    public bool PrintHeadings
    {
        get => Internal.CaltetoNative.PrintHeadings(H, S);
        set => Internal.CaltetoNative.SetPrintHeadings(H, S, value);
    }

    /// <summary>Page order when the print spans several pages.</summary>
    public PageOrder Order
    {
        // The native flag is true for OverThenDown and false for DownThenOver. The setter uses the
        // same mapping.
        get => Internal.CaltetoNative.PageOrder(H, S)
            ? PageOrder.OverThenDown
            : PageOrder.DownThenOver;
        set => Internal.CaltetoNative.SetPageOrder(
            H,
            S,
            value switch
            {
                PageOrder.DownThenOver => false,
                PageOrder.OverThenDown => true,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(value), value, "unknown page order"),
            });
    }

    /// <summary>Prints in black and white.</summary>
    public bool BlackAndWhite
    {
        get => Internal.CaltetoNative.PrintBlackAndWhite(H, S);
        set => Internal.CaltetoNative.SetPrintBlackAndWhite(H, S, value);
    }

    /// <summary>A draft print: fewer graphics, faster output.</summary>
    public bool Draft
    {
        get => Internal.CaltetoNative.PrintDraft(H, S);
        set => Internal.CaltetoNative.SetPrintDraft(H, S, value);
    }

    /// <summary>How error cells are printed.</summary>
    public PrintErrors PrintErrors
    {
        // The native int is cast as it is, with no check. Only the setter restricts values to
        // defined members.
        get => (PrintErrors)Internal.CaltetoNative.PrintErrors(H, S);
        // Enum.IsDefined rejects cast values that are not members, before anything is written.
        set => Internal.CaltetoNative.SetPrintErrors(
            H,
            S,
            Enum.IsDefined(value)
                ? (int)value
                : throw new ArgumentOutOfRangeException(
                    nameof(value), value, "unknown print errors mode"));
    }

    /// <summary>How comments are printed.</summary>
    public PrintComments PrintComments
    {
        // This matches PrintErrors: the getter casts unchecked and the setter accepts only defined
        // members.
        get => (PrintComments)Internal.CaltetoNative.PrintComments(H, S);
        set => Internal.CaltetoNative.SetPrintComments(
            H,
            S,
            Enum.IsDefined(value)
                ? (int)value
                : throw new ArgumentOutOfRangeException(
                    nameof(value), value, "unknown print comments mode"));
    }

    /// <summary>The page number of the first printed page; null lets Excel
    /// number pages automatically.</summary>
    public int? FirstPageNumber
    {
        get
        {
            // 0 is the "automatic numbering" marker. An explicit first page number of 0 therefore
            // cannot be stored: setting 0 reads back as null.
            int value = Internal.CaltetoNative.FirstPageNumber(H, S);
            return value == 0 ? null : value;
        }
        // A null value is written as 0, which the getter turns back into null.
        set => Internal.CaltetoNative.SetFirstPageNumber(
            H, S, value ?? 0);
    }

    /// <summary>The print resolution in dots per inch.</summary>
    public int PrintResolution
    {
        get => Internal.CaltetoNative.PrintResolution(H, S);
        set => Internal.CaltetoNative.SetPrintResolution(H, S, value);
    }

    /// <summary>
    /// Header and footer text — the format's own strings, which open with
    /// &amp;L, &amp;C or &amp;R for the alignment. Null clears.
    /// </summary>
    public string? Header
    {
        get => Internal.CaltetoNative.SheetHeader(H, S);
        set => Internal.CaltetoNative.SetSheetHeader(H, S, value);
    }

    /// <summary>The footer, in the <see cref="Header"/> format.</summary>
    public string? Footer
    {
        get => Internal.CaltetoNative.SheetFooter(H, S);
        set => Internal.CaltetoNative.SetSheetFooter(H, S, value);
    }

    /// <summary>The first page's header and footer differ from the rest;
    /// see <see cref="FirstHeader"/>/<see cref="FirstFooter"/>.</summary>
    public bool DifferentFirst
    {
        get => Internal.CaltetoNative.SheetDifferentFirst(H, S);
        set => Internal.CaltetoNative.SetSheetDifferentFirst(H, S, value);
    }

    /// <summary>The first-page header, in the <see cref="Header"/>
    /// format.</summary>
    public string? FirstHeader
    {
        get => Internal.CaltetoNative.SheetFirstHeader(H, S);
        set => Internal.CaltetoNative.SetSheetFirstHeader(H, S, value);
    }

    /// <summary>The first-page footer.</summary>
    public string? FirstFooter
    {
        get => Internal.CaltetoNative.SheetFirstFooter(H, S);
        set => Internal.CaltetoNative.SetSheetFirstFooter(H, S, value);
    }

    /// <summary>Even and odd pages get different headers and
    /// footers.</summary>
    public bool DifferentOddEven
    {
        get => Internal.CaltetoNative.SheetDifferentOddEven(H, S);
        set => Internal.CaltetoNative.SetSheetDifferentOddEven(H, S, value);
    }

    /// <summary>The even-page header, in the <see cref="Header"/>
    /// format.</summary>
    public string? EvenHeader
    {
        get => Internal.CaltetoNative.SheetEvenHeader(H, S);
        set => Internal.CaltetoNative.SetSheetEvenHeader(H, S, value);
    }

    /// <summary>The even-page footer.</summary>
    public string? EvenFooter
    {
        get => Internal.CaltetoNative.SheetEvenFooter(H, S);
        set => Internal.CaltetoNative.SetSheetEvenFooter(H, S, value);
    }

    /// <summary>
    /// Puts a picture into one header or footer corner, sized to
    /// <paramref name="width"/>×<paramref name="height"/> points.
    /// </summary>
    public void SetHeaderFooterPicture(
        HeaderFooterSection section,
        Drawing.SheetImage image,
        double width,
        double height)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The check is written as !(width > 0) so that NaN also fails and is rejected, along with
        // zero and negative values.
        if (!(width > 0))
            throw new ArgumentOutOfRangeException(
                nameof(width), width,
                "the width must be positive");
        // The same check as for the width, so NaN is rejected too.
        if (!(height > 0))
            throw new ArgumentOutOfRangeException(
                nameof(height), height,
                "the height must be positive");
        // Token(section) runs while the arguments are evaluated. An unknown section therefore
        // throws before the native call.
        Internal.CaltetoNative.SetHeaderFooterPicture(
            H, S, Token(section),
            image.Data, Drawing.PictureFormats.Token(image.Format),
            width, height);
    }

    /// <summary>
    /// The image bytes of one corner; null when no picture is declared.
    /// </summary>
    public byte[]? GetHeaderFooterPicture(HeaderFooterSection section) =>
        Internal.CaltetoNative.HeaderFooterPictureData(
            H, S, Token(section));

    /// <summary>
    /// Removes one corner's picture. True when one was declared.
    /// </summary>
    public bool RemoveHeaderFooterPicture(
        HeaderFooterSection section) =>
        Internal.CaltetoNative.RemoveHeaderFooterPicture(
            H, S, Token(section));

    /// <summary>
    /// These are two-letter codes for the six header/footer corners. The set, get and remove calls
    /// for pictures all go through this method, so they name a corner the same way.
    /// </summary>
    private static string Token(HeaderFooterSection section) =>
        section switch
        {
            HeaderFooterSection.LeftHeader => "LH",
            HeaderFooterSection.CenterHeader => "CH",
            HeaderFooterSection.RightHeader => "RH",
            HeaderFooterSection.LeftFooter => "LF",
            HeaderFooterSection.CenterFooter => "CF",
            HeaderFooterSection.RightFooter => "RF",
            _ => throw new ArgumentOutOfRangeException(
                nameof(section), section,
                "unknown header/footer section"),
        };

    /// <summary>A manual row page break at <paramref name="row"/> (0-based;
    /// printing starts a new page above that row).</summary>
    public void AddRowBreak(int row) =>
        Internal.CaltetoNative.AddRowPageBreak(H, S, row);

    /// <summary>A manual column page break at <paramref name="column"/>
    /// (0-based; printing starts a new page to the left of that
    /// column).</summary>
    public void AddColumnBreak(int column) =>
        Internal.CaltetoNative.AddColPageBreak(H, S, column);

    /// <summary>The rows carrying a manual page break.</summary>
    public int[] GetRowBreaks() =>
        Internal.CaltetoNative.RowPageBreaks(H, S);

    /// <summary>The columns carrying a manual page break.</summary>
    public int[] GetColumnBreaks() =>
        Internal.CaltetoNative.ColPageBreaks(H, S);

    /// <summary>Clears the manual row and column breaks.</summary>
    public void ClearBreaks() =>
        Internal.CaltetoNative.ClearPageBreaks(H, S);
}

/// <summary>
/// The native tokens of the <see cref="PasteType"/> values.
/// </summary>
internal static class PasteTypeExtensions
{
    /// <summary>
    /// These are the lower-case tokens the native calls expect. An undefined PasteType value
    /// throws.
    /// </summary>
    internal static string Token(this PasteType paste) => paste switch
    {
        PasteType.All => "all",
        PasteType.Values => "values",
        PasteType.Formulas => "formulas",
        PasteType.Formats => "formats",
        PasteType.Comments => "comments",
        _ => throw new ArgumentOutOfRangeException(
            nameof(paste), paste, "unknown paste type"),
    };
}
