/*
 * Converts a cell's formatting between this immutable record and a flat JSON object of named keys,
 * covering font, fill, borders, alignment, number format and protection. ToJson fills a
 * string-keyed map and hands it to Internal.Json.Encode, while FromJson decodes with
 * Internal.Json.Decode and rebuilds each part through small local readers that turn missing or
 * mistyped values into defaults. ReadEdge and ReadGradient handle the nested border and gradient
 * objects, reading back the key names and shapes that ToJson writes. The two methods share no
 * state beyond those key names, so renaming a key on one side requires the same change on the
 * other.
 */
using System.Collections;

namespace Calteto.Sheets.Style;

public sealed record CellStyle
{
    public Font Font { get; init; } = new();

    public Fill Fill { get; init; } = Fill.None;

    public Borders Borders { get; init; } = Borders.None;

    public HorizontalAlignment HorizontalAlignment { get; init; }

    public VerticalAlignment VerticalAlignment { get; init; }

    public bool WrapText { get; init; }

    public bool ShrinkToFit { get; init; }

    public int TextRotation { get; init; }

    public int Indent { get; init; }

    public ReadingOrder ReadingOrder { get; init; }

    public string NumberFormat { get; init; } = BuiltInFormats.General;

    public bool Locked { get; init; } = true;

    public bool Hidden { get; init; }

    /// <summary>
    /// The private init means only code inside this record, such as FromJson, can set this flag;
    /// outside callers always see false unless they copy a style read from JSON.
    /// </summary>
    public bool QuotePrefix { get; private init; }


    internal string ToJson()
    {
        var map = new Dictionary<string, object?>();

        // Font
        var font = Font;
        map["fontName"] = font.Name;
        map["fontSize"] = font.Size;
        map["bold"] = font.Bold;
        map["italic"] = font.Italic;
        map["strike"] = font.Strikethrough;
        map["underline"] = font.Underline.Token();
        map["vertAlign"] = font.Vertical.Token();
        // The font colour is written only when set, and fontScheme below only when non-null, so
        // FromJson sees a missing key and gets null back for each.
        if (font.Color is { } fontColor) map["fontColor"] = fontColor.ToJsonValue();
        map["fontCharset"] = font.Charset;
        map["fontFamily"] = font.Family;
        if (font.Scheme != null) map["fontScheme"] = font.Scheme;

        // Fill — a pattern fill and a gradient fill both live here
        var fill = Fill;
        map["fillPattern"] = fill.Pattern.Token();
        if (fill.Foreground is { } fg) map["fillFg"] = fg.ToJsonValue();
        if (fill.Background is { } bg) map["fillBg"] = bg.ToJsonValue();
        if (fill.Gradient is { } gradient)
        {
            // Stop colours go out as ToHex strings rather than ToJsonValue, because ReadGradient
            // only accepts a string there and passes it to Color.Parse.
            var stops = gradient.Stops.Select(s => (object?)new Dictionary<string, object?>
            {
                ["position"] = s.Position,
                ["color"] = s.Color?.ToHex(),
            }).ToList();
            var g = new Dictionary<string, object?>
            {
                ["degree"] = gradient.Degree,
                ["stops"] = stops,
            };
            // The four path edges are written only for path gradients, and ReadGradient reads them
            // only when gradientType is "path", leaving them 0 for linear fills.
            if (gradient.Type == GradientType.Path)
            {
                g["gradientType"] = "path";
                g["pathLeft"] = gradient.Left;
                g["pathRight"] = gradient.Right;
                g["pathTop"] = gradient.Top;
                g["pathBottom"] = gradient.Bottom;
            }
            map["gradient"] = g;
        }

        // Borders — only present edges carry keys; absence means "nothing drawn".
        foreach (Side side in Enum.GetValues<Side>())
        {
            var edge = Borders[side];
            // Skipping absent edges keeps the JSON small, and ReadEdge maps a missing key back to
            // BorderEdge.None.
            if (!edge.IsPresent) continue;
            var m = new Dictionary<string, object?> { ["style"] = edge.Style.Token() };
            if (edge.Color is { } c) m["color"] = c.ToJsonValue();
            map["border" + side.Key()] = m;
        }

        map["diagonalDown"] = Borders.DiagonalDownDrawn;
        map["diagonalUp"] = Borders.DiagonalUpDrawn;

        map["alignH"] = HorizontalAlignment.Token();
        map["alignV"] = VerticalAlignment.Token();
        map["wrapText"] = WrapText;
        map["shrinkToFit"] = ShrinkToFit;
        map["textRotation"] = TextRotation;
        map["indent"] = Indent;
        // An undefined enum value throws here. FromJson casts the number without this check, so an
        // unknown value is accepted on reading and only rejected when the style is serialised
        // again.
        map["readingOrder"] = Enum.IsDefined(ReadingOrder)
            ? (int)ReadingOrder
            : throw new ArgumentOutOfRangeException(nameof(ReadingOrder), ReadingOrder, "unknown reading order");

        map["numberFormat"] = NumberFormat;

        map["locked"] = Locked;
        map["hidden"] = Hidden;
        map["quotePrefix"] = QuotePrefix;

        return Internal.Json.Encode(map, "style");
    }

    internal static CellStyle FromJson(string json)
    {
        var parsed = Internal.Json.Decode(json, "style");

        // Any non-null value is turned into a string by StyleValues.ToJavaString, and a missing or
        // null key gives null.
        string? String(string key) =>
            parsed.GetValueOrDefault(key) is { } v ? StyleValues.ToJavaString(v) : null;

        string? NonEmptyString(string key)
            => String(key) is { Length: > 0 } s ? s : null;

        double Number(string key)
            => StyleValues.AsNumber(parsed.GetValueOrDefault(key)) ?? 0;

        // Only a boolean true counts, so a string "true" or the number 1 reads as false.
        bool Truthy(string key)
            => parsed.GetValueOrDefault(key) is true;

        // The raw value is kept so Locked can default to true. Only an explicit false unlocks the
        // cell, so a missing key, null or "no" all give Locked = true.
        var locked = parsed.GetValueOrDefault("locked");

        return new CellStyle
        {
            // Font
            Font = new Font
            {
                Name = NonEmptyString("fontName") ?? "Calibri",
                Size = Number("fontSize") is var sz and > 0 ? sz : 11,
                Bold = Truthy("bold"),
                Italic = Truthy("italic"),
                Strikethrough = Truthy("strike"),
                Underline = UnderlineExtensions.From(String("underline")),
                Color = Color.FromJson(parsed.GetValueOrDefault("fontColor")),
                Vertical = FontVerticalExtensions.From(String("vertAlign")),
                Charset = StyleValues.ToInt(Number("fontCharset")),
                Family = StyleValues.ToInt(Number("fontFamily")),
                Scheme = NonEmptyString("fontScheme"),
            },

            // Fill
            Fill = new Fill
            {
                Pattern = PatternTypeExtensions.From(String("fillPattern")),
                Foreground = Color.FromJson(parsed.GetValueOrDefault("fillFg")),
                Background = Color.FromJson(parsed.GetValueOrDefault("fillBg")),
                Gradient = ReadGradient(parsed.GetValueOrDefault("gradient")),
            },

            // Borders
            Borders = new Borders
            {
                Left = ReadEdge(parsed, Side.Left),
                Right = ReadEdge(parsed, Side.Right),
                Top = ReadEdge(parsed, Side.Top),
                Bottom = ReadEdge(parsed, Side.Bottom),
                Diagonal = ReadEdge(parsed, Side.Diagonal),
                DiagonalDown = Truthy("diagonalDown"),
                DiagonalUp = Truthy("diagonalUp"),
            },

            HorizontalAlignment = HorizontalAlignmentExtensions.From(String("alignH")),
            VerticalAlignment = VerticalAlignmentExtensions.From(String("alignV")),
            WrapText = Truthy("wrapText"),
            ShrinkToFit = Truthy("shrinkToFit"),
            TextRotation = StyleValues.ToInt(Number("textRotation")),
            Indent = StyleValues.ToInt(Number("indent")),
            ReadingOrder = (ReadingOrder)StyleValues.ToInt(Number("readingOrder")),

            NumberFormat = NonEmptyString("numberFormat") ?? BuiltInFormats.General,

            Locked = !(locked is bool lockedFlag && !lockedFlag),
            Hidden = Truthy("hidden"),
            QuotePrefix = Truthy("quotePrefix"),
        };
    }

    private static BorderEdge ReadEdge(IReadOnlyDictionary<string, object?> map, Side side)
    {
        // A missing key or a value that is not a nested object gives no edge rather than an error.
        if (map.GetValueOrDefault("border" + side.Key()) is not IReadOnlyDictionary<string, object?> m)
            return BorderEdge.None;
        var style = BorderStyleExtensions.From(
            StyleValues.ToJavaString(m.GetValueOrDefault("style")));
        // An edge whose style parses to None is dropped together with its colour, so a colour
        // alone never makes an edge present.
        return style == BorderStyle.None
            ? BorderEdge.None
            : new BorderEdge(style, Color.FromJson(m.GetValueOrDefault("color")));
    }

    private static GradientFill? ReadGradient(object? value)
    {
        if (value is not IReadOnlyDictionary<string, object?> g) return null;
        double Edge(string k) => StyleValues.AsNumber(g.GetValueOrDefault(k)) ?? 0;
        var stops = new List<GradientStop>();
        // A string is excluded because it is itself IEnumerable of characters. Items that are not
        // objects are skipped, and a stop without a position sits at 0.
        if (g.GetValueOrDefault("stops") is IEnumerable s and not string)
        {
            foreach (var item in s)
            {
                if (item is not IReadOnlyDictionary<string, object?> d) continue;
                var position = StyleValues.AsNumber(d.GetValueOrDefault("position")) ?? 0;
                var color = d.GetValueOrDefault("color") is string hex ? Color.Parse(hex) : null;
                stops.Add(new GradientStop(position, color));
            }
        }
        // Any gradientType other than exactly "path", including a missing one, gives a linear
        // gradient.
        bool isPath = g.GetValueOrDefault("gradientType") is string t && t == "path";
        return new GradientFill
        {
            Type = isPath ? GradientType.Path : GradientType.Linear,
            Degree = StyleValues.ToInt(StyleValues.AsNumber(g.GetValueOrDefault("degree")) ?? 0),
            Stops = stops,
            Left = isPath ? Edge("pathLeft") : 0,
            Right = isPath ? Edge("pathRight") : 0,
            Top = isPath ? Edge("pathTop") : 0,
            Bottom = isPath ? Edge("pathBottom") : 0,
        };
    }
}
