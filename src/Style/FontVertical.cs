namespace Calteto.Sheets.Style;

/// <summary>
/// Baseline comes first, so default(FontVertical) is baseline too.
/// </summary>
public enum FontVertical
{
    Baseline,
    /// <summary>
    /// From matches lower-case tokens only: "Superscript" reads as Baseline.
    /// </summary>
    Superscript,
    Subscript,
}

/// <summary>
/// The format spells a font's vertical alignment with
/// <c>&lt;vertAlign val="…"&gt;</c>.
/// </summary>
internal static class FontVerticalExtensions
{
    /// <summary>The <c>&lt;vertAlign&gt;</c> spelling.</summary>
    public static string Token(this FontVertical value) => value switch
    {
        FontVertical.Baseline => "baseline",
        FontVertical.Superscript => "superscript",
        FontVertical.Subscript => "subscript",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Any other spelling reads as <see cref="FontVertical.Baseline"/>,
    /// so a writer naming an alignment of its own invention still opens.
    /// </summary>
    public static FontVertical From(string? token) => token switch
    {
        "superscript" => FontVertical.Superscript,
        "subscript" => FontVertical.Subscript,
        _ => FontVertical.Baseline,
    };
}
