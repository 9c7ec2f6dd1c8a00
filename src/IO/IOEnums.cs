namespace Calteto.Sheets.IO;

/// <summary>The format of a rendered image.</summary>
public enum ImageFormat
{
    Png,
    Svg,
    Jpeg,
    Gif,
    Bmp,
    Tiff,
}

/// <summary>What a save does with formulas; Keep comes first, so it is the default.</summary>
public enum FormulaPolicy
{
    /// <summary>Formulas are saved as formulas.</summary>
    Keep,
    /// <summary>Each formula is saved as its last calculated value.</summary>
    ValuesOnly,
}

internal static class FormulaPolicyExtensions
{
    /// <summary>The engine's code for the policy; an undefined value throws.</summary>
    internal static int Code(this FormulaPolicy policy) => policy switch
    {
        FormulaPolicy.Keep => 0,
        FormulaPolicy.ValuesOnly => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "unknown formula policy"),
    };
}

/// <summary>How the PDF export fits each page; the member names are the engine's tokens.</summary>
public enum PdfFit
{
    /// <summary>A page wider than the printable area is scaled down to its width.</summary>
    Width,
    /// <summary>A page larger than the printable area is scaled down to fit it whole.</summary>
    Page,
}

/// <summary>Which values a CSV export writes.</summary>
public enum CsvValues
{
    /// <summary>Values as the cells display them.</summary>
    Formatted,
    /// <summary>The values themselves, unformatted.</summary>
    Raw,
}

/// <summary>Options for <see cref="Workbook.SaveCsv"/>.</summary>
public sealed record CsvOptions
{
    /// <summary>The sheet to write, by position; null with no <see cref="SheetName"/> writes the active sheet.</summary>
    public int? SheetIndex { get; init; }

    /// <summary>The sheet to write, by name.</summary>
    public string? SheetName { get; init; }

    /// <summary>The character between fields.</summary>
    public char Delimiter { get; init; } = ',';

    /// <summary>Which values are written.</summary>
    public CsvValues Values { get; init; }

    /// <summary>Whether the file starts with a UTF-8 byte order mark.</summary>
    public bool Utf8Bom { get; init; }
}
