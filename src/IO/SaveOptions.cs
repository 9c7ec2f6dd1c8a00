using Calteto.Sheets.Internal;

namespace Calteto.Sheets.IO;

/// <summary>
/// How an export is serialized on top of the format-preserving save — every
/// field is optional, and <c>default(SaveOptions)</c> (or no options at all)
/// serializes exactly as the bare save does.
/// </summary>
public sealed record SaveOptions
{
    /// <summary>What becomes of formulas on export.</summary>
    public FormulaPolicy? FormulaPolicy { get; init; }

    /// <summary>
    /// <see langword="true"/> writes cell text without the notes. Default
    /// <see langword="false"/>.
    /// </summary>
    public bool SkipComments { get; init; }

    /// <summary>
    /// <see langword="true"/> writes cell text without the links. Default
    /// <see langword="false"/>.
    /// </summary>
    public bool SkipHyperlinks { get; init; }

    /// <summary>
    /// The password the written file is encrypted with.
    /// </summary>
    public string? Password { get; init; }

    /// <summary>
    /// GetValueOrDefault makes a null FormulaPolicy and the enum's zero member count alike as not
    /// set. Password is not an export option here.
    /// </summary>
    internal bool HasExportOptions =>
        FormulaPolicy.GetValueOrDefault() != default || SkipComments || SkipHyperlinks;

    internal void CheckFormulaPolicy(Workbook workbook, string extension) {
        // Only Keep can conflict with the target format, so a null or any other policy passes.
        if (FormulaPolicy is not IO.FormulaPolicy.Keep) return;
        // Mirrors the engine's export policy: Keep promises formulas, and a
        // flat text output cannot keep them.
        var ext = extension.TrimStart('.').ToLowerInvariant();
        if (ext is "csv" or "tsv" or "txt")
            throw new ArgumentException(
                $"FormulaPolicy.Keep was requested, but .{ext} output cannot keep formulas " +
                "(they would be written as values); save as .xlsx to keep them, or ask for " +
                "FormulaPolicy.ValuesOnly");
        if (ext == "ods") {
            // .ods keeps only the entries OpenFormula has a translation for, as
            // OpenFormula rather than OOXML — which means the check belongs
            // where the OOXML syntax meets its OpenFormula translation, not an
            // allow-list kept here that would change with every new carrier.
            var untranslated = CaltetoNative.OdsUntranslatedFormula(workbook.Handle);
            // A non-null result names a formula with no OpenFormula translation. Null means
            // nothing would be lost.
            if (untranslated != null)
                throw new ArgumentException(
                    $"FormulaPolicy.Keep was requested, but {untranslated} has no OpenFormula translation and " +
                    "would be written to .ods as its value; save as .xlsx to keep it, or ask for FormulaPolicy.ValuesOnly");
        }
    }
}
