/*
 * Converts sheet view values to engine tokens and back; writing rejects unknown enum values, while
 * reading treats any unrecognized token as the normal view.
 */
namespace Calteto.Sheets;

/// <summary>Maps between engine token strings and <see cref="SheetViewType"/> values.</summary>
internal static class SheetViewTypeExtensions
{
    /// <summary>
    /// Throws for values outside the three named views, such as an out-of-range cast integer.
    /// </summary>
    internal static string Token(this SheetViewType view) => view switch
    {
        SheetViewType.Normal => "normal",
        SheetViewType.PageBreakPreview => "pageBreakPreview",
        SheetViewType.PageLayout => "pageLayout",
        _ => throw new ArgumentOutOfRangeException(nameof(view), view, "unknown view"),
    };

    /// <summary>
    /// "normal" needs no arm of its own because the fallback already returns Normal.
    /// </summary>
    internal static SheetViewType From(string token) => token switch
    {
        "pageBreakPreview" => SheetViewType.PageBreakPreview,
        "pageLayout" => SheetViewType.PageLayout,
        _ => SheetViewType.Normal,
    };
}
