using System;

namespace Calteto.Sheets;

/// <summary>
/// The workbook format vocabulary. An enum value is OPAQUE: no extension,
/// MIME type, byte signature or file name is stored on it; the file-name
/// extension spelling lives in <see cref="WorkbookFormatExtensions"/>.
/// </summary>
public enum WorkbookFormat
{
    /// <summary>.xlsx spreadsheet.</summary>
    Xlsx,

    /// <summary>.xlsm spreadsheet with macros.</summary>
    Xlsm,

    /// <summary>.xltx spreadsheet template.</summary>
    Xltx,

    /// <summary>.xltm spreadsheet template with macros.</summary>
    Xltm,

    /// <summary>.xlsb binary spreadsheet.</summary>
    Xlsb,

    /// <summary>.xls spreadsheet (BIFF).</summary>
    Xls,

    /// <summary>.csv delimited text.</summary>
    Csv,

    /// <summary>.tsv tab-delimited text.</summary>
    Tsv,

    /// <summary>.txt plain text.</summary>
    Text,

    /// <summary>.json worksheet data.</summary>
    Json,

    /// <summary>.html document.</summary>
    Html,

    /// <summary>.mhtml single-file document (browser archive).</summary>
    Mhtml,

    /// <summary>.ods spreadsheet document.</summary>
    Ods,

    /// <summary>.ots spreadsheet template document.</summary>
    Ots,

    /// <summary>.fods flat XML spreadsheet document.</summary>
    Fods,

    /// <summary>Excel 2003 SpreadsheetML (.xml).</summary>
    SpreadsheetMl,

    /// <summary>.dif interchange format.</summary>
    Dif,

    /// <summary>.dbf dBase table.</summary>
    Dbf,

    /// <summary>.md markdown table.</summary>
    Markdown,

    /// <summary>.pdf document.</summary>
    Pdf,

    /// <summary>.svg image.</summary>
    Svg,

    /// <summary>.png image.</summary>
    Png,

    /// <summary>.jpg/.jpeg image.</summary>
    Jpeg,

    /// <summary>.gif image.</summary>
    Gif,

    /// <summary>.bmp image.</summary>
    Bmp,

    /// <summary>.tif/.tiff image.</summary>
    Tiff,
}

/// <summary>
/// Extension spelling of the canonical format vocabulary.
/// </summary>
public static class WorkbookFormatExtensions
{
    /// <summary>
    /// The canonical lower-case file-name extension for
    /// <paramref name="format"/> (without the leading dot).
    /// Unknown values throw.
    /// </summary>
    public static string Extension(this WorkbookFormat format) => format switch
    {
        WorkbookFormat.Xlsx => "xlsx",
        WorkbookFormat.Xlsm => "xlsm",
        WorkbookFormat.Xltx => "xltx",
        WorkbookFormat.Xltm => "xltm",
        WorkbookFormat.Xlsb => "xlsb",
        WorkbookFormat.Xls => "xls",
        WorkbookFormat.Csv => "csv",
        WorkbookFormat.Tsv => "tsv",
        WorkbookFormat.Text => "txt",
        WorkbookFormat.Json => "json",
        WorkbookFormat.Html => "html",
        WorkbookFormat.Mhtml => "mhtml",
        WorkbookFormat.Ods => "ods",
        WorkbookFormat.Ots => "ots",
        WorkbookFormat.Fods => "fods",
        WorkbookFormat.SpreadsheetMl => "xml",
        WorkbookFormat.Dif => "dif",
        WorkbookFormat.Dbf => "dbf",
        WorkbookFormat.Markdown => "md",
        WorkbookFormat.Pdf => "pdf",
        WorkbookFormat.Svg => "svg",
        WorkbookFormat.Png => "png",
        WorkbookFormat.Jpeg => "jpg",
        WorkbookFormat.Gif => "gif",
        WorkbookFormat.Bmp => "bmp",
        WorkbookFormat.Tiff => "tif",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown workbook format"),
    };

    /// <summary>
    /// Resolve a file extension (with or without the leading dot,
    /// case-insensitive) to a format. Also accepts the alternative
    /// spellings .htm, .mht, .jpeg and .tiff. Unknown names throw.
    /// </summary>
    public static WorkbookFormat FromExtension(string extensionOrFileName)
    {
        // Checked here as well as in TryFromExtension so that the exception names this method's
        // parameter before any lookup is attempted.
        ArgumentNullException.ThrowIfNull(extensionOrFileName);
        return TryFromExtension(extensionOrFileName, out var format)
            ? format
            : throw new ArgumentException(
                $"not a workbook format extension: '{extensionOrFileName}'");
    }

    /// <inheritdoc cref="FromExtension"/>
    public static bool TryFromExtension(string extensionOrFileName, out WorkbookFormat format)
    {
        ArgumentNullException.ThrowIfNull(extensionOrFileName);
        // Only the text after the last dot counts, so "q3.report.XLSX" gives "xlsx". A string with
        // no dot is taken whole as the extension.
        var dot = extensionOrFileName.LastIndexOf('.');
        // Lower-casing makes the match case-insensitive. An empty input or a trailing dot gives
        // "", which matches no format and returns false.
        var ext = (dot >= 0 ? extensionOrFileName[(dot + 1)..] : extensionOrFileName)
            .ToLowerInvariant();
        switch (ext)
        {
            // These alternative spellings are checked before the scan because Extension() yields
            // only one spelling per format. Without them "jpeg" would never reach Jpeg.
            case "htm": format = WorkbookFormat.Html; return true;
            case "mht": format = WorkbookFormat.Mhtml; return true;
            case "jpeg": format = WorkbookFormat.Jpeg; return true;
            case "tiff": format = WorkbookFormat.Tiff; return true;
        }

        // Linear scan over every enum member. A member added without an Extension() arm makes this
        // throw ArgumentOutOfRangeException for any lookup that reaches it.
        foreach (var candidate in Enum.GetValues<WorkbookFormat>())
            if (candidate.Extension() == ext)
            {
                format = candidate;
                return true;
            }

        // default is Xlsx, the first member, so callers must test the return value rather than the
        // out value.
        format = default;
        return false;
    }
}
