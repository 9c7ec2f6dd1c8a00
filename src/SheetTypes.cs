namespace Calteto.Sheets;

/// <summary>Maps between engine token strings and <see cref="SheetType"/> values.</summary>
internal static class SheetTypes
{
    /// <summary>
    /// Any unrecognised token, including null (the discard arm matches null), falls back to
    /// Worksheet instead of throwing.
    /// </summary>
    internal static SheetType FromToken(string token) => token switch
    {
        "chart" => SheetType.Chart,
        "dialog" => SheetType.Dialog,
        "macrosheet" => SheetType.MacroSheet,
        "intlMacrosheet" => SheetType.InternationalMacroSheet,
        _ => SheetType.Worksheet,
    };
}
