using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;
using System;
using System.Collections.Generic;

namespace Calteto.Sheets.Content;

/// <summary>A data bar condition on a range. Defaults: lower bound the lowest value, upper the highest, a
/// bar in <see cref="Color"/>.</summary>
public sealed record DataBarRule(Color Color) : ConditionalFormat
{
    /// <summary>The bar's fill colour — required.</summary>
    public Color Color { get; init; } = Color;
    /// <summary>The lower bound.</summary>
    public ConditionalThreshold Minimum { get; init; } = ConditionalThreshold.Min;
    /// <summary>The upper bound.</summary>
    public ConditionalThreshold Maximum { get; init; } = ConditionalThreshold.Max;
    /// <summary>Whether to show the number alongside the bar.</summary>
    public bool ShowValue { get; init; } = true;
    /// <summary>Whether to fade the colour across the bar.</summary>
    public bool? Gradient { get; init; }
    /// <summary>The bar's outline colour; <c>null</c> draws no outline.</summary>
    public Color? BorderColor { get; init; }
    /// <summary>The colour of bars for negative values.</summary>
    public Color? NegativeFillColor { get; init; }
    /// <summary>The outline colour of bars for negative values.</summary>
    public Color? NegativeBorderColor { get; init; }
    /// <summary>The colour of the zero axis.</summary>
    public Color? AxisColor { get; init; }
    /// <summary>The zero axis placement, or <c>null</c> to leave the writer's default.</summary>
    public DataBarAxisPosition? AxisPosition { get; init; }
    /// <summary>The bar direction, or <c>null</c> to leave the writer's default.</summary>
    public DataBarDirection? Direction { get; init; }

    internal override void Write(Dictionary<string, object> m)
    {
        ArgumentNullException.ThrowIfNull(Color);
        m["type"] = "dataBar";
        m["dataBar"] = Token(Color);
        // Both bounds are always written, even at their defaults, so Read finds exactly two
        // entries.
        m["cfvos"] = new List<object> { Minimum.ToMap(true), Maximum.ToMap(true) };
        m["showValue"] = ShowValue;
        Dictionary<string, object> detail = [];
        if (Gradient is { } g) detail["gradient"] = g ? "1" : "0";
        // Read restores BorderColor from borderColor alone and does not consult the "border" flag.
        if (BorderColor is { } border) { detail["border"] = "1"; detail["borderColor"] = Token(border); }
        if (NegativeFillColor is { } neg) detail["negativeFillColor"] = Token(neg);
        if (NegativeBorderColor is { } negb) detail["negativeBorderColor"] = Token(negb);
        if (AxisColor is { } axis) detail["axisColor"] = Token(axis);
        // Enum values outside the named members throw here instead of writing an unknown string.
        if (AxisPosition is { } pos) detail["axisPosition"] = pos switch
        {
            DataBarAxisPosition.Middle => "middle",
            DataBarAxisPosition.None => "none",
            DataBarAxisPosition.Automatic => "automatic",
            _ => throw new ArgumentOutOfRangeException(nameof(AxisPosition), pos, "unknown axis position")
        };
        if (Direction is { } dir) detail["direction"] = dir switch
        {
            DataBarDirection.LeftToRight => "leftToRight",
            DataBarDirection.RightToLeft => "rightToLeft",
            DataBarDirection.Context => "context",
            _ => throw new ArgumentOutOfRangeException(nameof(Direction), dir, "unknown direction")
        };
        // The x14 map is written only when some optional detail is set. Read treats its absence as
        // an empty map, so every optional field comes back null.
        if (detail.Count > 0) m["x14"] = detail;
    }

    internal static DataBarRule Read(IReadOnlyDictionary<string, object> m)
    {
        var thresholds = ConditionalThreshold.ReadAll(m);
        var detail = Json.Map(m, "x14") ?? [];
        string? gradient = Json.Str(detail, "gradient");
        // A missing or unreadable bar colour falls back to a fixed default colour, so Read always
        // yields a rule.
        Color color = ColorOf(m.GetValueOrDefault("dataBar")) ?? Color.FromRgb(0x63, 0x8E, 0xC6);
        // Only an explicit boolean false turns ShowValue off, so a missing or non-boolean value
        // reads as true. Gradient stays null when absent, is false for "0" or "false", and is true
        // for any other string. Unknown axis or direction strings read as null rather than
        // failing. Fewer than two thresholds fall back to Min and Max, and any beyond the second
        // are ignored.
        return new DataBarRule(color)
        {
            Minimum = thresholds.Count > 0 ? thresholds[0] : ConditionalThreshold.Min,
            Maximum = thresholds.Count > 1 ? thresholds[1] : ConditionalThreshold.Max,
            ShowValue = !(m.GetValueOrDefault("showValue") is bool and false),
            Gradient = gradient is null ? null : !(gradient is "0" or "false"),
            BorderColor = ColorOf(detail.GetValueOrDefault("borderColor")),
            NegativeFillColor = ColorOf(detail.GetValueOrDefault("negativeFillColor")),
            NegativeBorderColor = ColorOf(detail.GetValueOrDefault("negativeBorderColor")),
            AxisColor = ColorOf(detail.GetValueOrDefault("axisColor")),
            AxisPosition = Json.Str(detail, "axisPosition") switch
            {
                "middle" => DataBarAxisPosition.Middle,
                "none" => DataBarAxisPosition.None,
                "automatic" => DataBarAxisPosition.Automatic,
                _ => null
            },
            Direction = Json.Str(detail, "direction") switch
            {
                "leftToRight" => DataBarDirection.LeftToRight,
                "rightToLeft" => DataBarDirection.RightToLeft,
                "context" => DataBarDirection.Context,
                _ => null
            }
        };
    }
}

/// <summary>An icon-set condition on a range.</summary>
public sealed record IconSetRule(IconSetType IconSet) : ConditionalFormat
{
    /// <summary>
    /// This table drives both Write and Read. A set left out of it cannot be written, and a set
    /// listed twice would read back as its later entry.
    /// </summary>
    private static readonly (IconSetType Set, string Name)[] Names =
    [
        (IconSetType.ThreeArrows, "3Arrows"), (IconSetType.ThreeArrowsGray, "3ArrowsGray"),
        (IconSetType.ThreeFlags, "3Flags"), (IconSetType.ThreeTrafficLights1, "3TrafficLights1"),
        (IconSetType.ThreeTrafficLights2, "3TrafficLights2"), (IconSetType.ThreeSigns, "3Signs"),
        (IconSetType.ThreeSymbols, "3Symbols"), (IconSetType.ThreeSymbols2, "3Symbols2"),
        (IconSetType.ThreeStars, "3Stars"), (IconSetType.ThreeTriangles, "3Triangles"),
        (IconSetType.FourArrows, "4Arrows"), (IconSetType.FourArrowsGray, "4ArrowsGray"),
        (IconSetType.FourRedToBlack, "4RedToBlack"), (IconSetType.FourRating, "4Rating"),
        (IconSetType.FourTrafficLights, "4TrafficLights"), (IconSetType.FiveArrows, "5Arrows"),
        (IconSetType.FiveArrowsGray, "5ArrowsGray"), (IconSetType.FiveRating, "5Rating"),
        (IconSetType.FiveQuarters, "5Quarters"), (IconSetType.FiveBoxes, "5Boxes")
    ];

    /// <summary>The icon set to draw — required.</summary>
    public IconSetType IconSet { get; init; } = IconSet;
    private readonly Internal.ValueList<ConditionalThreshold> _thresholds =
        Internal.ValueList<ConditionalThreshold>.Empty;

    /// <summary>The thresholds, one between each pair of icons; empty for an even spread from the lowest.</summary>
    public IReadOnlyList<ConditionalThreshold> Thresholds
    {
        get => _thresholds;
        init => _thresholds = Internal.ValueList<ConditionalThreshold>.FromNonNull(
            value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }

    /// <summary>Whether to show the number alongside the icon.</summary>
    public bool ShowValue { get; init; } = true;
    /// <summary>Whether to reverse the icon order.</summary>
    public bool Reverse { get; init; }

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <param name="other">An object to compare with this object.</param>
    public bool Equals(IconSetRule? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other is null)
        {
            return false;
        }

        // Thresholds are compared element by element in order, so the same thresholds listed in a
        // different order make the rules unequal.
        if (base.Equals(other) && IconSet == other.IconSet && ShowValue == other.ShowValue && Reverse == other.Reverse)
        {
            return System.Linq.Enumerable.SequenceEqual(Thresholds, other.Thresholds);
        }

        return false;
    }

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <remarks>
    /// Covers every member <see cref="M:System.Object.Equals(System.Object)" /> consults — the derived
    /// members by hand, the base through its own <see cref="M:System.Object.GetHashCode" />.
    /// </remarks>
    /// <returns>A 32-bit signed integer hash code.</returns>
    public override int GetHashCode()
    {
        HashCode hashCode = default(HashCode);
        hashCode.Add(base.GetHashCode());
        hashCode.Add(IconSet);
        hashCode.Add(ShowValue);
        hashCode.Add(Reverse);
        // Each threshold is hashed in order, matching the SequenceEqual in Equals, so equal rules
        // hash alike.
        foreach (var item in Thresholds)
        {
            hashCode.Add(item);
        }

        return hashCode.ToHashCode();
    }

    internal override void Write(Dictionary<string, object> m)
    {
        m["type"] = "iconSet";
        // Array.Find returns the default tuple when no entry matches, and its Name is null, so the
        // ?? throws for any set missing from Names instead of writing a null name.
        m["iconSet"] = Array.Find(Names, n => n.Set == IconSet).Name ?? throw new ArgumentOutOfRangeException(nameof(IconSet), IconSet, "unknown icon set");
        // An empty list omits cfvos entirely, which keeps the even spread from the lowest value.
        if (Thresholds.Count > 0)
        {
            var list = new List<object>();
            foreach (var t in Thresholds) list.Add(t.ToMap(false));
            m["cfvos"] = list;
        }
        m["showValue"] = ShowValue;
        m["reverse"] = Reverse;
    }

    internal static IconSetRule Read(IReadOnlyDictionary<string, object> m)
    {
        string? name = Json.Str(m, "iconSet");
        var set = IconSetType.ThreeTrafficLights1;
        // There is no break, so a repeated name would resolve to its last entry. A missing or
        // unrecognised name leaves ThreeTrafficLights1.
        foreach (var (s, n) in Names)
        {
            if (n == name)
            {
                set = s;
            }
        }
        return new IconSetRule(set)
        {
            Thresholds = ConditionalThreshold.ReadAll(m),
            ShowValue = !(m.GetValueOrDefault("showValue") is bool and false),
            Reverse = Json.IsTrue(m, "reverse")
        };
    }
}

/// <summary>A conditional format applied to one or more ranges.</summary>
public sealed record RangeConditionalFormat
{
    /// <summary>Creates a conditional format over a single range.</summary>
    public RangeConditionalFormat(CellRange Range, ConditionalFormat Rule)
    {
        this.Range = Range;
        this.Rule = Rule;
        // Ranges starts as a one-element list holding Range. Setting Ranges in an initializer
        // replaces that list but leaves Range unchanged.
        _ranges = Internal.ValueList<CellRange>.FromNonNull([Range], nameof(Range));
    }

    /// <summary>The range this format applies to.</summary>
    public CellRange Range { get; init; }
    /// <summary>The condition applied over those cells.</summary>
    public ConditionalFormat Rule { get; init; }
    private readonly Internal.ValueList<CellRange> _ranges;

    /// <summary>Every range the condition applies to.</summary>
    public IReadOnlyList<CellRange> Ranges
    {
        get => _ranges;
        init => _ranges = Internal.ValueList<CellRange>.FromNonNull(value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }

    /// <summary>Splits the format into its range and condition.</summary>
    public void Deconstruct(out CellRange Range, out ConditionalFormat Rule)
    {
        // Only the primary Range is returned; any further entries in Ranges are not part of the
        // deconstruction.
        Range = this.Range;
        Rule = this.Rule;
    }
}
