// A stand-in for the native calteto engine: the PDF and sheet-image exports (native/part1.md §Q).
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class RenderExports
{
    [UnmanagedCallersOnly(EntryPoint = "calteto_render_pdf")]
    public static int RenderPdf(long handle, byte* path, nuint pathLen) => Abi.Run(handle, book =>
    {
        var file = Abi.InStr(path, pathLen) ?? throw Fail.Api("no path given");
        File.WriteAllBytes(file, Printer.Pdf(book, null));
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_render_pdf_options")]
    public static int RenderPdfOptions(long handle, byte* options, nuint optionsLen, CaltetoBuf* result) =>
        Abi.Run(handle, book => Abi.OutBytes(result, Printer.Pdf(book, Abi.InJson(options, optionsLen))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_render_sheet_image")]
    public static int RenderSheetImage(long handle, int sheet, byte* format, nuint formatLen, byte* options, nuint optionsLen, CaltetoBuf* result) =>
        Abi.Run(handle, sheet, (book, s) =>
            Abi.OutBytes(result, Printer.SheetImage(book, s, Abi.InStr(format, formatLen) ?? "png", Abi.InJson(options, optionsLen))));
}
