// A stand-in for the native calteto engine: the page setup, header/footer and page-break exports
// (native/part1.md §P, part2.md §N). Every setter marks the sheet's page setup as declared.
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class PageSetupExports
{
    private static int Get(long handle, int sheet, Action<PageSetup> body) =>
        Abi.Run(handle, sheet, (_, s) => body(s.Page));

    private static int Set(long handle, int sheet, Action<PageSetup> body) =>
        Abi.Run(handle, sheet, (_, s) =>
        {
            body(s.Page);
            s.Page.Declared = true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_has_page_setup")]
    public static int HasPageSetup(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.Declared));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_page_landscape")]
    public static int IsPageLandscape(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.Landscape));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_page_orientation")]
    public static int SetPageOrientation(long h, int sheet, byte landscape) => Set(h, sheet, p => p.Landscape = landscape != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_paper_size")]
    public static int PaperSize(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.PaperSize ?? 1);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_paper_size")]
    public static int SetPaperSize(long h, int sheet, int code) => Set(h, sheet, p => p.PaperSize = code);

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_paper_size_declared")]
    public static int IsPaperSizeDeclared(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.PaperSize is not null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_paper_size")]
    public static int ClearPaperSize(long h, int sheet) => Set(h, sheet, p => p.PaperSize = null);

    [UnmanagedCallersOnly(EntryPoint = "calteto_page_scale")]
    public static int PageScale(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.Scale);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_page_scale")]
    public static int SetPageScale(long h, int sheet, int scale) => Set(h, sheet, p => (p.Scale, p.FitToPage) = (scale, false));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_fit_to_page")]
    public static int IsFitToPage(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.FitToPage));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_fit_to_page")]
    public static int SetFitToPage(long h, int sheet, int width, int height) =>
        Set(h, sheet, p => (p.FitToPage, p.FitWidth, p.FitHeight) = (true, width, height));

    [UnmanagedCallersOnly(EntryPoint = "calteto_fit_to_width")]
    public static int FitToWidth(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.FitWidth);

    [UnmanagedCallersOnly(EntryPoint = "calteto_fit_to_height")]
    public static int FitToHeight(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.FitHeight);

    [UnmanagedCallersOnly(EntryPoint = "calteto_page_margins")]
    public static int PageMargins(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutDoubles(result, p.Margins));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_page_margins")]
    public static int SetPageMargins(long h, int sheet, double left, double right, double top, double bottom, double header, double footer) =>
        Set(h, sheet, p => p.Margins = [left, right, top, bottom, header, footer]);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_centered")]
    public static int PrintCentered(long h, int sheet, CaltetoBuf* result) =>
        Get(h, sheet, p => Abi.OutInts(result, [p.CenterHorizontally ? 1 : 0, p.CenterVertically ? 1 : 0]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_centered")]
    public static int SetPrintCentered(long h, int sheet, byte horizontal, byte vertical) =>
        Set(h, sheet, p => (p.CenterHorizontally, p.CenterVertically) = (horizontal != 0, vertical != 0));

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_area")]
    public static int PrintArea(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.PrintArea));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_area")]
    public static int SetPrintArea(long h, int sheet, byte* area, nuint len) => Set(h, sheet, p =>
    {
        var text = Abi.InStr(area, len);
        if (text is not null) Pagination.Areas(text);
        p.PrintArea = text;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_title_rows")]
    public static int PrintTitleRows(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.TitleRows));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_title_rows")]
    public static int SetPrintTitleRows(long h, int sheet, byte* rows, nuint len) => Set(h, sheet, p => p.TitleRows = Abi.InStr(rows, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_title_columns")]
    public static int PrintTitleColumns(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.TitleColumns));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_title_columns")]
    public static int SetPrintTitleColumns(long h, int sheet, byte* cols, nuint len) => Set(h, sheet, p => p.TitleColumns = Abi.InStr(cols, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_gridlines")]
    public static int PrintGridlines(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.Gridlines));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_gridlines")]
    public static int SetPrintGridlines(long h, int sheet, byte on) => Set(h, sheet, p => p.Gridlines = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_headings")]
    public static int PrintHeadings(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.Headings));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_headings")]
    public static int SetPrintHeadings(long h, int sheet, byte on) => Set(h, sheet, p => p.Headings = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_page_order")]
    public static int PageOrder(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.OverThenDown));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_page_order")]
    public static int SetPageOrder(long h, int sheet, byte overThenDown) => Set(h, sheet, p => p.OverThenDown = overThenDown != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_black_and_white")]
    public static int PrintBlackAndWhite(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.BlackAndWhite));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_black_and_white")]
    public static int SetPrintBlackAndWhite(long h, int sheet, byte on) => Set(h, sheet, p => p.BlackAndWhite = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_draft")]
    public static int PrintDraft(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.Draft));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_draft")]
    public static int SetPrintDraft(long h, int sheet, byte on) => Set(h, sheet, p => p.Draft = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_errors")]
    public static int PrintErrors(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.Errors);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_errors")]
    public static int SetPrintErrors(long h, int sheet, int mode) => Set(h, sheet, p => p.Errors = mode);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_comments")]
    public static int PrintComments(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.Comments);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_comments")]
    public static int SetPrintComments(long h, int sheet, int mode) => Set(h, sheet, p => p.Comments = mode);

    [UnmanagedCallersOnly(EntryPoint = "calteto_first_page_number")]
    public static int FirstPageNumber(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.FirstPageNumber);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_first_page_number")]
    public static int SetFirstPageNumber(long h, int sheet, int number) => Set(h, sheet, p => p.FirstPageNumber = number);

    [UnmanagedCallersOnly(EntryPoint = "calteto_print_resolution")]
    public static int PrintResolution(long h, int sheet, int* result) => Get(h, sheet, p => *result = p.Resolution);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_print_resolution")]
    public static int SetPrintResolution(long h, int sheet, int dpi) => Set(h, sheet, p => p.Resolution = dpi);

    // ---------- headers and footers ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_header")]
    public static int SheetHeader(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.Header));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_header")]
    public static int SetSheetHeader(long h, int sheet, byte* text, nuint len) => Set(h, sheet, p => p.Header = Abi.InStr(text, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_footer")]
    public static int SheetFooter(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.Footer));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_footer")]
    public static int SetSheetFooter(long h, int sheet, byte* text, nuint len) => Set(h, sheet, p => p.Footer = Abi.InStr(text, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_different_first")]
    public static int SheetDifferentFirst(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.DifferentFirst));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_different_first")]
    public static int SetSheetDifferentFirst(long h, int sheet, byte on) => Set(h, sheet, p => p.DifferentFirst = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_first_header")]
    public static int SheetFirstHeader(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.FirstHeader));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_first_header")]
    public static int SetSheetFirstHeader(long h, int sheet, byte* text, nuint len) => Set(h, sheet, p => p.FirstHeader = Abi.InStr(text, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_first_footer")]
    public static int SheetFirstFooter(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.FirstFooter));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_first_footer")]
    public static int SetSheetFirstFooter(long h, int sheet, byte* text, nuint len) => Set(h, sheet, p => p.FirstFooter = Abi.InStr(text, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_different_odd_even")]
    public static int SheetDifferentOddEven(long h, int sheet, byte* result) => Get(h, sheet, p => Abi.OutFlag(result, p.DifferentOddEven));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_different_odd_even")]
    public static int SetSheetDifferentOddEven(long h, int sheet, byte on) => Set(h, sheet, p => p.DifferentOddEven = on != 0);

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_even_header")]
    public static int SheetEvenHeader(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.EvenHeader));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_even_header")]
    public static int SetSheetEvenHeader(long h, int sheet, byte* text, nuint len) => Set(h, sheet, p => p.EvenHeader = Abi.InStr(text, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_even_footer")]
    public static int SheetEvenFooter(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutStr(result, p.EvenFooter));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_sheet_even_footer")]
    public static int SetSheetEvenFooter(long h, int sheet, byte* text, nuint len) => Set(h, sheet, p => p.EvenFooter = Abi.InStr(text, len));

    private static string Section(byte* token, nuint len) => Abi.InStr(token, len) is { } s && s is "LH" or "CH" or "RH" or "LF" or "CF" or "RF"
        ? s
        : throw Fail.Api($"unknown header/footer section '{Abi.InStr(token, len)}' (LH, CH, RH, LF, CF or RF)");

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_header_footer_picture")]
    public static int SetHeaderFooterPicture(long h, int sheet, byte* section, nuint sectionLen, byte* data, nuint dataLen,
        byte* format, nuint formatLen, double widthPt, double heightPt, byte* result) => Set(h, sheet, p =>
    {
        var corner = Section(section, sectionLen);
        if (!(widthPt > 0) || !(heightPt > 0)) throw Fail.Api("the picture's width and height must be positive");
        if (dataLen == 0) throw Fail.Api("the picture has no data");
        p.Pictures[corner] = new HeaderFooterPicture
        {
            Data = Abi.InBytes(data, dataLen)!, Format = Abi.InStr(format, formatLen) ?? "png", Width = widthPt, Height = heightPt,
        };
        Abi.OutFlag(result, true);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_header_footer_picture_data")]
    public static int HeaderFooterPictureData(long h, int sheet, byte* section, nuint len, CaltetoBuf* result) =>
        Get(h, sheet, p =>
        {
            if (p.Pictures.TryGetValue(Section(section, len), out var picture)) Abi.OutBytes(result, picture.Data);
            else Abi.OutNull(result);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_header_footer_picture")]
    public static int RemoveHeaderFooterPicture(long h, int sheet, byte* section, nuint len, byte* result) =>
        Get(h, sheet, p => Abi.OutFlag(result, p.Pictures.Remove(Section(section, len))));

    // ---------- page breaks and count ----------

    private static void AddBreak(List<int> breaks, int at)
    {
        var i = breaks.BinarySearch(at);
        if (i < 0) breaks.Insert(~i, at);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_row_page_break")]
    public static int AddRowPageBreak(long h, int sheet, int row) => Set(h, sheet, p => AddBreak(p.RowBreaks, LayoutExports.Check(true, row)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_col_page_break")]
    public static int AddColPageBreak(long h, int sheet, int col) => Set(h, sheet, p => AddBreak(p.ColumnBreaks, LayoutExports.Check(false, col)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_row_page_breaks")]
    public static int RowPageBreaks(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutInts(result, [.. p.RowBreaks]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_col_page_breaks")]
    public static int ColPageBreaks(long h, int sheet, CaltetoBuf* result) => Get(h, sheet, p => Abi.OutInts(result, [.. p.ColumnBreaks]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_page_breaks")]
    public static int ClearPageBreaks(long h, int sheet) => Set(h, sheet, p =>
    {
        p.RowBreaks.Clear();
        p.ColumnBreaks.Clear();
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_page_count")]
    public static int SheetPageCount(long h, int sheet, int* result) =>
        Abi.Run(h, sheet, (book, s) => *result = Pagination.Pages(s).Count);
}
