// A stand-in for the native calteto engine: what sorting, finding and filtering read from a cell's
// style (the style JSON kept in the workbook's styles table).
using System.Globalization;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static class CellFormat
{
    static JsonNode? Style(Book book, int id) => JsonNode.Parse(Styles.Json(book, id));

    public static double FontSize(Book book, int id) => Style(book, id)?["fontSize"] is JsonValue v && v.TryGetValue(out double size) ? size : 11;

    /// <summary>
    /// The fill (fill = true) or font colour of a style as the library's colour token ("RRGGBB",
    /// "theme:N[:tint]", "indexed:N"), or null for no fill or the automatic font colour.
    /// </summary>
    public static string? ColorToken(Book book, int id, bool fill)
    {
        var style = Style(book, id);
        if (fill && (style?["fillPattern"]?.GetValue<string>() ?? "none") == "none") return null;
        return style?[fill ? "fillFg" : "fontColor"] switch
        {
            { } c when c["rgb"] is { } rgb => rgb.GetValue<string>()[^6..].ToUpperInvariant(),
            { } c when c["theme"] is { } theme => "theme:" + theme.GetValue<int>()
                + (c["tint"] is { } tint && tint.GetValue<double>() != 0 ? ":" + tint.GetValue<double>().ToString("R", CultureInfo.InvariantCulture) : ""),
            { } c when c["indexed"] is { } indexed => "indexed:" + indexed.GetValue<int>(),
            _ => null,
        };
    }

    public static bool SameColor(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a style matches a find format (keys fillFgRgb and fontRgb "#AARRGGBB", bold, italic,
    /// numFmtCode); a cell must match every key present.
    /// </summary>
    public static bool Matches(Book book, int id, JsonObject? format)
    {
        if (format is null) return true;
        var style = Style(book, id);
        string? Rgb(bool fill) => ColorToken(book, id, fill) is { Length: 6 } token ? token : null;
        foreach (var (key, wanted) in format)
        {
            var ok = key switch
            {
                "fillFgRgb" => SameColor(Rgb(true), wanted?.GetValue<string>()[^6..]),
                "fontRgb" => SameColor(Rgb(false), wanted?.GetValue<string>()[^6..]),
                "bold" or "italic" => (style?[key]?.GetValue<bool>() ?? false) == wanted?.GetValue<bool>(),
                "numFmtCode" => (style?["numberFormat"]?.GetValue<string>() ?? "General") == wanted?.GetValue<string>(),
                _ => true,
            };
            if (!ok) return false;
        }
        return true;
    }
}
