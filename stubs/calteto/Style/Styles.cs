// A stand-in for the native calteto engine: the workbook's styles table (interned cell styles, the
// default "Normal" style, named styles, default font, theme, custom table styles) and its exports.
//
// Helpers for other areas. Style id 0 is the default "Normal" style; other ids are interned by their
// JSON text, so equal styles share an id.
//   Styles.Json(book, id)                  the style JSON text of an id (unknown id: status 3)
//   Styles.Parse(book, id)                 the same as a fresh JsonObject
//   Styles.NumberFormat(book, id)          its number format code ("General" when none)
//   Styles.FillColor(book, id)             the colour object of its fill ({"rgb":"#AARRGGBB"} |
//   Styles.FontColor(book, id)               {"indexed":n} | {"theme":n,"tint":x} | {"auto":true}), or null
//   Styles.Token(color)                    a colour object as "RRGGBB" | "theme:N[:tint]" | "indexed:N" (null: none/auto)
//   Styles.Intern(book, json)              the id of a style JSON (added when new)
//   Styles.Adopt(to, from, id)             the id in `to` of style `id` of `from` (Book.AdoptSheet uses it)
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public sealed partial class Book
{
    /// <summary>Interned style JSON, as given; style id = index + 1 (0 is the default style).</summary>
    public List<string> Styles { get; set; } = [];

    /// <summary>The default "Normal" style (id 0), or null for <see cref="Engine.Styles.Default"/>.</summary>
    public string? DefaultStyle { get; set; }

    /// <summary>Named styles: name → style id ("Normal" → 0 unless registered).</summary>
    public Dictionary<string, int> NamedStyles { get; set; } = [];

    /// <summary>The 12 theme colour slots ("RRGGBB" or null), or null for the default Office theme.</summary>
    public List<string?>? ThemeColors { get; set; }

    public string ThemeMajorFont { get; set; } = "Calibri Light";
    public string ThemeMinorFont { get; set; } = "Calibri";

    public string CustomTableStyles { get; set; } = "[]";
}

public static unsafe class Styles
{
    public const string Default = """{"fontName":"Calibri","fontSize":11,"numberFormat":"General","locked":true}""";

    private static readonly string?[] OfficeColors =
        ["000000", "FFFFFF", "44546A", "E7E6E6", "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47", "0563C1", "954F72"];

    private static readonly string[] FontKeys =
        ["fontName", "fontSize", "bold", "italic", "strike", "underline", "vertAlign", "fontColor", "fontCharset", "fontFamily", "fontScheme"];

    public static string Json(Book book, int id) => id == 0 ? book.DefaultStyle ?? Default
        : id > 0 && id <= book.Styles.Count ? book.Styles[id - 1] : throw Fail.Api($"unknown style id {id}");

    public static JsonObject Parse(Book book, int id) => JsonNode.Parse(Json(book, id))!.AsObject();

    /// <summary>The number format code of a style ("General" when it has none).</summary>
    public static string NumberFormat(Book book, int id) =>
        Parse(book, id)["numberFormat"] is JsonValue v && v.TryGetValue(out string? code) ? code : "General";

    /// <summary>The colour of a style's fill (its foreground when a pattern is set), or null.</summary>
    public static JsonObject? FillColor(Book book, int id)
    {
        var style = Parse(book, id);
        return style["fillPattern"]?.GetValue<string>() is null or "none" ? null : style["fillFg"] as JsonObject;
    }

    public static JsonObject? FontColor(Book book, int id) => Parse(book, id)["fontColor"] as JsonObject;

    /// <summary>A colour object as "RRGGBB" (alpha dropped), "theme:N[:tint]" or "indexed:N"; null for none or automatic.</summary>
    public static string? Token(JsonObject? color) => color switch
    {
        { } c when c["rgb"] is JsonValue rgb => rgb.GetValue<string>().TrimStart('#')[^6..].ToUpperInvariant(),
        { } c when c["theme"] is JsonValue theme => "theme:" + theme.GetValue<int>()
            + (c["tint"] is JsonValue t && t.GetValue<double>() != 0 ? ":" + t.GetValue<double>().ToString("R", CultureInfo.InvariantCulture) : ""),
        { } c when c["indexed"] is JsonValue indexed => "indexed:" + indexed.GetValue<int>(),
        _ => null,
    };

    public static int Intern(Book book, string json)
    {
        int at = book.Styles.IndexOf(json);
        if (at < 0) { book.Styles.Add(json); at = book.Styles.Count - 1; }
        return at + 1;
    }

    public static int Adopt(Book to, Book from, int id) => id == 0 || to == from ? id : Intern(to, Json(from, id));

    /// <summary>Re-interns the cell styles of <paramref name="copy"/>, a copy of a tab of <paramref name="from"/>, into <paramref name="to"/>.</summary>
    public static void Adopt(Book to, Book from, Sheet copy) => Restyle(copy, id => Adopt(to, from, id));

    /// <summary>Maps the style id of every cell, row and column of <paramref name="sheet"/> through <paramref name="map"/>.</summary>
    static void Restyle(Sheet sheet, Func<int, int> map)
    {
        foreach (var cell in sheet.Cells.Values) cell.Style = map(cell.Style);
        foreach (var line in sheet.RowFormats.Values.Concat(sheet.ColumnFormats.Values)) line.Style = map(line.Style);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_intern_style")]
    public static int InternStyle(long handle, byte* json, nuint jsonLen, int* result) => Abi.Run(handle, book =>
        *result = Intern(book, Abi.InJson(json, jsonLen)?.ToJsonString() ?? throw Fail.Api("no style JSON")));

    [UnmanagedCallersOnly(EntryPoint = "calteto_resolve_style")]
    public static int ResolveStyle(long handle, int id, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutStr(result, Json(book, id)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_range_style")]
    public static int SetRangeStyle(long handle, int sheet, int r1, int c1, int r2, int c2, int id) => Abi.Run(handle, sheet, (book, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        Json(book, id);
        for (int r = r1; r <= r2; r++)
            for (int c = c1; c <= c2; c++)
            {
                if (id != 0) s.Touch(r, c).Style = id;
                else if (s.Find(r, c) is { } cell) { cell.Style = 0; s.DropIfEmpty(r, c); }
            }
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_range_styles")]
    public static int RangeStyles(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ids = new int[ValueExports.Area(r1, c1, r2, c2)];
        foreach (var (r, c, cell) in s.CellsIn(r1, c1, r2, c2)) ids[(r - r1) * (c2 - c1 + 1) + c - c1] = cell.Style;
        Abi.OutInts(result, ids);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_named_style_count")]
    public static int NamedStyleCount(long handle, int* result) => Abi.Run(handle, book =>
        *result = book.NamedStyles.Count + (book.NamedStyles.ContainsKey("Normal") ? 0 : 1));

    [UnmanagedCallersOnly(EntryPoint = "calteto_named_style_id")]
    public static int NamedStyleId(long handle, byte* name, nuint nameLen, int* result) => Abi.Run(handle, book =>
    {
        var key = Abi.InStr(name, nameLen) ?? "";
        *result = book.NamedStyles.TryGetValue(key, out int id) ? id : key == "Normal" ? 0 : -1;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_named_style")]
    public static int SetNamedStyle(long handle, byte* name, nuint nameLen, int id) => Abi.Run(handle, book =>
    {
        var key = Abi.InStr(name, nameLen);
        if (string.IsNullOrEmpty(key)) throw Fail.Api("a named style needs a name");
        Json(book, id);
        book.NamedStyles[key] = id;
    });

    /// <summary>Points the name at the new style and gives it to every cell, row and column that carried the old one.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_update_named_style")]
    public static int UpdateNamedStyle(long handle, byte* name, nuint nameLen, int id, byte* result) => Abi.Run(handle, book =>
    {
        var key = Abi.InStr(name, nameLen) ?? "";
        Json(book, id);
        bool known = book.NamedStyles.TryGetValue(key, out int was);
        if (known)
        {
            foreach (var sheet in book.Sheets) Restyle(sheet, at => at == was ? id : at);
            book.NamedStyles[key] = id;
        }
        Abi.OutFlag(result, known);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_named_style")]
    public static int RemoveNamedStyle(long handle, byte* name, nuint nameLen, byte* result) => Abi.Run(handle, book =>
        Abi.OutFlag(result, book.NamedStyles.Remove(Abi.InStr(name, nameLen) ?? "")));

    /// <summary>Replaces the font keys of the default style with those of the given style.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_default_font")]
    public static int SetDefaultFont(long handle, byte* json, nuint jsonLen) => Abi.Run(handle, book =>
    {
        var font = Abi.InJson(json, jsonLen) as JsonObject ?? throw Fail.Api("the default font needs a style JSON object");
        var style = Parse(book, 0);
        foreach (var key in FontKeys)
        {
            style.Remove(key);
            if (font[key] is { } v) style[key] = v.DeepClone();
        }
        book.DefaultStyle = style.ToJsonString();
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_theme")]
    public static int SetTheme(long handle, byte* colors, nuint colorsLen, byte* major, nuint majorLen, byte* minor, nuint minorLen) => Abi.Run(handle, book =>
    {
        book.ThemeColors = [.. Abi.InStrings(colors, colorsLen)];
        book.ThemeMajorFont = Abi.InStr(major, majorLen) ?? "";
        book.ThemeMinorFont = Abi.InStr(minor, minorLen) ?? "";
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_theme_colors")]
    public static int ThemeColors(long handle, CaltetoBuf* result) => Abi.Run(handle, book =>
        Abi.OutStrings(result, book.ThemeColors ?? [.. OfficeColors]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_theme_fonts")]
    public static int ThemeFonts(long handle, CaltetoBuf* result) => Abi.Run(handle, book =>
        Abi.OutStrings(result, [book.ThemeMajorFont, book.ThemeMinorFont]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_custom_table_styles_json")]
    public static int CustomTableStylesJson(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutStr(result, book.CustomTableStyles));

    /// <summary>Stores the text as given (checked to be JSON); NULL restores "[]".</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_custom_table_styles_json")]
    public static int SetCustomTableStylesJson(long handle, byte* json, nuint jsonLen) => Abi.Run(handle, book =>
        book.CustomTableStyles = Abi.InJson(json, jsonLen) is null ? "[]" : Abi.InStr(json, jsonLen)!);
}
