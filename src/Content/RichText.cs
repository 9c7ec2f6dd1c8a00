/*
 * Holds formatted text as a list of styled runs and converts it to and from a JSON list of plain
 * maps. TextRun.ToMap writes only the properties that differ from their defaults, and FromMap
 * reads a map back, treating missing keys as defaults. RichText keeps at least one run, compares
 * and hashes by its runs in order, and builds ToJson and FromJson on the per-run map conversions.
 * CommentColor formats a non-theme colour as eight ARGB hex digits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;
namespace Calteto.Sheets.Content;
public sealed record TextRun
{
    public TextRun(string Text) { this.Text = Text; }
    public string Text { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public bool Strikethrough { get; init; }
    public string? FontName { get; init; }
    public double? FontSize { get; init; }
    public Color? Color { get; init; }
    public FontVertical Script { get; init; }
    public void Deconstruct(out string Text) => Text = this.Text;
    internal Dictionary<string, object?> ToMap()
    {
        // Text is non-nullable, but an init setter can still assign null, so the map never gets a
        // null "text".
        ArgumentNullException.ThrowIfNull(Text);
        var m = new Dictionary<string, object?> { ["text"] = Text };
        // Only true flags are written, so a plain run maps to just its "text" key; FromMap reads
        // each absent flag back as false.
        if (Bold) m["bold"] = true;
        if (Italic) m["italic"] = true;
        if (Underline) m["underline"] = true;
        if (Strikethrough) m["strike"] = true;
        if (FontName is not null) m["fontName"] = FontName;
        if (FontSize is { } s) m["fontSize"] = s;
        if (Color is { } c)
        {
            if (c.IsTheme)
            {
                m["colorTheme"] = c.ThemeIndex;
                // A zero tint is left out, and FromMap restores an absent "colorTint" as 0, so the
                // round trip keeps it.
                if (c.Tint != 0) m["colorTint"] = c.Tint;
            }
            else if (c.IsIndexed) m["colorIndexed"] = c.IndexedValue;
            else m["color"] = c.ToHex();
        }
        // Baseline writes no key, and FromMap turns an absent value back into Baseline; a Script
        // value outside the three named cases throws here.
        if (Script != FontVertical.Baseline)
            m["vertAlign"] = Script switch
            {
                FontVertical.Superscript => "superscript",
                FontVertical.Subscript => "subscript",
                var o => throw new ArgumentOutOfRangeException(nameof(Script), o, "unknown script"),
            };
        return m;
    }
    /// <summary>
    /// Colour precedence is RGB, then theme, then indexed, the reverse of how ToMap picks one. A
    /// hex value without '#' gets one added. Both "strike" and "strikethrough" are accepted. A
    /// missing text becomes "", and an unknown vertAlign becomes Baseline.
    /// </summary>
    internal static TextRun FromMap(IReadOnlyDictionary<string, object?> m)
    {
        Color? color = null;
        if (Json.Str(m, "color") is { } rgb)
            color = Color.Parse(rgb.StartsWith('#') ? rgb : "#" + rgb);
        else if (Json.Int(m, "colorTheme") is { } theme)
            color = Color.FromTheme(theme, Json.Num(m, "colorTint") ?? 0);
        else if (Json.Int(m, "colorIndexed") is { } idx)
            color = Color.FromIndex(idx);
        return new TextRun(Json.Str(m, "text") ?? "")
        {
            Bold = Json.IsTrue(m, "bold"),
            Italic = Json.IsTrue(m, "italic"),
            Underline = Json.IsTrue(m, "underline"),
            Strikethrough = Json.IsTrue(m, "strike") || Json.IsTrue(m, "strikethrough"),
            FontName = Json.Str(m, "fontName"),
            FontSize = Json.Num(m, "fontSize"),
            Color = color,
            Script = Json.Str(m, "vertAlign") switch
            {
                "superscript" => FontVertical.Superscript,
                "subscript" => FontVertical.Subscript,
                _ => FontVertical.Baseline,
            },
        };
    }
}
public sealed record RichText
{
    /// <summary>
    /// Always holds at least one run, because both the constructors and the init setter go through
    /// Own.
    /// </summary>
    readonly ValueList<TextRun> _runs;
    public RichText(params TextRun[] runs) : this((IEnumerable<TextRun>)runs) { }
    public RichText(IEnumerable<TextRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // A sequence that is not already a list is copied with ToArray, so it is enumerated only
        // once before Own checks it.
        _runs = Own(runs as IReadOnlyList<TextRun> ?? runs.ToArray(), nameof(runs));
    }
    public IReadOnlyList<TextRun> Runs
    {
        get => _runs;
        // Routing init through Own means a with expression also cannot set a null or empty run
        // list.
        init => _runs = Own(value, nameof(value));
    }
    static ValueList<TextRun> Own(IReadOnlyList<TextRun> runs, string name)
    {
        ArgumentNullException.ThrowIfNull(runs, name);
        var owned = ValueList<TextRun>.FromNonNull(runs, name);
        if (owned.Count == 0)
            throw new ArgumentException("rich text needs at least one run", name);
        return owned;
    }
    public string Text
    {
        get
        {
            // Runs are joined with no separator, so runs "Hello, " and "world" give "Hello,
            // world".
            var b = new StringBuilder();
            foreach (var r in Runs)
                b.Append(r.Text);
            return b.ToString();
        }
    }
    /// <summary>
    /// Runs are compared pairwise and in order, and GetHashCode adds each run in the same order, so
    /// equal run lists hash equally.
    /// </summary>
    public bool Equals(RichText? other) => other is not null && Runs.SequenceEqual(other.Runs);
    public override int GetHashCode()
    {
        var h = new System.HashCode();
        foreach (var r in Runs)
            h.Add(r);
        return h.ToHashCode();
    }
    public override string ToString() => Text;
    internal string ToJson()
    {
        return Json.EncodeList(Runs.Select(r => (object?)r.ToMap()).ToList(), "rich text");
    }
    internal static RichText FromJson(string json)
    {
        // Decoding goes through the constructor, so a JSON list with no entries throws
        // ArgumentException.
        return new RichText(Json.DecodeList(json, "rich text").Select(TextRun.FromMap));
    }
    internal static string CommentColor(Color color)
    {
        if (color.IsTheme)
            throw new ArgumentException(
                "a comment run's colour is an RGB colour, not a theme colour: " + color,
                nameof(color));
        // The cast to uint keeps a high alpha byte from printing as a negative number, so ARGB
        // 0xFF336699 gives "FF336699".
        return ((uint)color.ToArgb()).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
    }
}
