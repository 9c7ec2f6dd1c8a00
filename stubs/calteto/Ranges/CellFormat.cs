// A stand-in for the native calteto engine: what sorting, finding and filtering read from a cell's
// style (the style JSON kept in the workbook's styles table).
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static class CellFormat
{
    public static double FontSize(Book book, int id) => Styles.Parse(book, id)["fontSize"] is JsonValue v && v.TryGetValue(out double size) ? size : 11;

    /// <summary>The fill (fill = true) or font colour token of a style ("RRGGBB", "theme:N[:tint]", "indexed:N"), or null for none or automatic.</summary>
    public static string? ColorToken(Book book, int id, bool fill) => Styles.Token(fill ? Styles.FillColor(book, id) : Styles.FontColor(book, id));

    public static bool SameColor(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a style matches a find format (keys fillFgRgb and fontRgb "#AARRGGBB", bold, italic,
    /// numFmtCode); a cell must match every key present.
    /// </summary>
    public static bool Matches(Book book, int id, JsonObject? format)
    {
        if (format is null) return true;
        var style = Styles.Parse(book, id);
        string? Rgb(bool fill) => ColorToken(book, id, fill) is { Length: 6 } token ? token : null;
        foreach (var (key, wanted) in format)
        {
            var ok = key switch
            {
                "fillFgRgb" => SameColor(Rgb(true), wanted?.GetValue<string>()[^6..]),
                "fontRgb" => SameColor(Rgb(false), wanted?.GetValue<string>()[^6..]),
                "bold" or "italic" => (style[key]?.GetValue<bool>() ?? false) == wanted?.GetValue<bool>(),
                "numFmtCode" => Styles.NumberFormat(book, id) == wanted?.GetValue<string>(),
                _ => true,
            };
            if (!ok) return false;
        }
        return true;
    }
}
