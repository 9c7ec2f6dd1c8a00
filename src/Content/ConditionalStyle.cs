/*
 * Converts a highlight rule's formatting between this record and the engine's loosely typed style
 * map. ToMap writes only the facets that are set, so false flags, no underline and absent colours
 * add no keys; Read reverses it, turning absent keys back into defaults. Borders are written per
 * side as nested maps, skipping unstyled sides, and are read back side by side through a local
 * helper.
 */
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Content;

/// <summary>
/// The formatting a highlight rule applies, each facet optional. A solid
/// fill defaults when only a fill colour is given; a pattern overrides it.
/// </summary>
public sealed record ConditionalStyle
{
    /// <summary>A solid fill in this colour.</summary>
    public Color? FillColor { get; init; }
    /// <summary>The fill pattern; ignored without a fill colour or background.</summary>
    public PatternType FillPattern { get; init; } = PatternType.Solid;
    /// <summary>The pattern's colour beneath it.</summary>
    public Color? FillBackground { get; init; }
    /// <summary>The text colour.</summary>
    public Color? FontColor { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Strikethrough { get; init; }
    public Underline Underline { get; init; } = Underline.None;
    /// <summary>A number format code.</summary>
    public string? NumberFormat { get; init; }
    public Borders? Borders { get; init; }

    /// <summary>Encode as the engine's style map. Internal.</summary>
    internal Dictionary<string, object?> ToMap()
    {
        var map = new Dictionary<string, object?>();
        // The pattern and colours are written only when a fill or background colour exists; a
        // pattern alone, such as Gray with no colours, produces no fill keys.
        if (FillColor is not null || FillBackground is not null)
        {
            map["fillPattern"] = FillPattern.Token();
            if (FillColor is { } fc) map["fillFg"] = ConditionalFormat.Token(fc);
            if (FillBackground is { } fb) map["fillBg"] = ConditionalFormat.Token(fb);
        }
        if (FontColor is { } fcol) map["fontColor"] = ConditionalFormat.Token(fcol);
        if (Bold) map["bold"] = true;
        if (Italic) map["italic"] = true;
        if (Strikethrough) map["strike"] = true;
        if (Underline != Underline.None) map["underline"] = Underline.Token();
        if (NumberFormat is not null) map["numFmt"] = NumberFormat;

        if (Borders is { } b)
        {
            var border = new Dictionary<string, object?>();
            foreach (var (side, edge) in new (string, BorderEdge)[]
            {
                ("left", b.Left), ("right", b.Right), ("top", b.Top), ("bottom", b.Bottom),
            })
            {
                // Sides whose style is None are dropped, so a Borders with four None edges yields
                // an empty dictionary here.
                if (edge.Style == BorderStyle.None) continue;
                var e = new Dictionary<string, object?> { ["style"] = edge.Style.Token() };
                if (edge.Color is { } bc) e["color"] = ConditionalFormat.Token(bc);
                border[side] = e;
            }
            // A style whose edges are all None therefore writes no border key at all.
            if (border.Count > 0) map["border"] = border;
        }
        return map;
    }

    /// <summary>Decode the engine's style map. Internal.</summary>
    internal static ConditionalStyle Read(IReadOnlyDictionary<string, object?> m)
    {
        Borders? borders = null;
        // Side reads from b, so it is only called inside this branch, where b has matched.
        if (Json.Map(m, "border") is { } b)
            borders = new Borders
            {
                Left = Side("left"),
                Right = Side("right"),
                Top = Side("top"),
                Bottom = Side("bottom"),
            };
        // Flags are read with Json.IsTrue, which mirrors ToMap writing them only when true; the
        // string facets go through the extension From parsers.
        return new ConditionalStyle
        {
            FillColor = ConditionalFormat.ColorOf(m.GetValueOrDefault("fillFg")),
            FillPattern = Json.Str(m, "fillPattern") is { Length: > 0 } p
                ? PatternTypeExtensions.From(p) : PatternType.Solid,
            FillBackground = ConditionalFormat.ColorOf(m.GetValueOrDefault("fillBg")),
            FontColor = ConditionalFormat.ColorOf(m.GetValueOrDefault("fontColor")),
            Bold = Json.IsTrue(m, "bold"),
            Italic = Json.IsTrue(m, "italic"),
            Strikethrough = Json.IsTrue(m, "strike"),
            Underline = UnderlineExtensions.From(Json.Str(m, "underline")),
            NumberFormat = Json.Str(m, "numFmt"),
            Borders = borders,
        };

        BorderEdge Side(string side)
        {
            // A missing side map decodes to BorderEdge.None, so sides that ToMap dropped come back
            // as None.
            if (Json.Map(b, side) is not { } e) return BorderEdge.None;
            return new BorderEdge(
                BorderStyleExtensions.From(Json.Str(e, "style")),
                ConditionalFormat.ColorOf(e.GetValueOrDefault("color")));
        }
    }
}
