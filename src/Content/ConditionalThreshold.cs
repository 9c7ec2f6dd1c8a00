using System.Globalization;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Content;

/// <summary>
/// One end of a colour scale or data bar: where an interpolation begins or rests. It is built
/// from a kind, a value where the kind takes one, and an inclusivity. A threshold is an
/// immutable value.
/// </summary>
public sealed record ConditionalThreshold(ThresholdType Type, string? Value = null, bool GreaterOrEqual = true)
{
    /// <summary>The smallest value in the tested range. It carries no value at all.</summary>
    public static ConditionalThreshold Min { get; } = new ConditionalThreshold(ThresholdType.Min);

    /// <summary>The largest value in the tested range. It carries no value at all.</summary>
    public static ConditionalThreshold Max { get; } = new ConditionalThreshold(ThresholdType.Max);

    /// <summary>An automatic minimum. Only a data bar accepts it, and it carries no value.</summary>
    public static ConditionalThreshold AutoMin { get; } = new ConditionalThreshold(ThresholdType.AutoMin);

    /// <summary>An automatic maximum. Only a data bar accepts it, and it carries no value.</summary>
    public static ConditionalThreshold AutoMax { get; } = new ConditionalThreshold(ThresholdType.AutoMax);

    /// <summary>The kind of value the cut-off is expressed in.</summary>
    public ThresholdType Type { get; init; } = Type;

    /// <summary>
    /// The text of the cut-off. It is <see langword="null"/> for a kind that takes no value, and
    /// <see cref="ToMap"/> writes it only when it is set.
    /// </summary>
    public string? Value { get; init; } = Value;

    /// <summary>
    /// Whether a value equal to the cut-off counts as reaching it. It is written to the map only
    /// when it is <see langword="false"/>.
    /// </summary>
    public bool GreaterOrEqual { get; init; } = GreaterOrEqual;

    /// <summary>
    /// The map of this threshold's own members, for whichever array in the definition holds it.
    /// </summary>
    /// <remarks>
    /// An automatic threshold is refused unless <paramref name="dataBar"/> is
    /// <see langword="true"/>. That check is made before the type name is looked up. Every kind
    /// other than the minimum, the maximum and the automatic ones needs a non-empty value.
    /// </remarks>
    internal Dictionary<string, object?> ToMap(bool dataBar)
    {
        // This check runs before the name lookup, so an automatic threshold outside a data bar
        // fails here with advice to use Min or Max and never gets a name written for it.
        if (!dataBar && Type is ThresholdType.AutoMin or ThresholdType.AutoMax)
            throw new ArgumentException("only a data bar takes an automatic threshold; use Min or Max", nameof(Type));
        string name = Type switch
        {
            ThresholdType.AutoMin => "autoMin",
            ThresholdType.AutoMax => "autoMax",
            ThresholdType.Min => "min",
            ThresholdType.Max => "max",
            ThresholdType.Number => "num",
            ThresholdType.Percent => "percent",
            ThresholdType.Percentile => "percentile",
            ThresholdType.Formula => "formula",
            _ => throw new ArgumentOutOfRangeException(nameof(Type), Type, "unknown threshold type"),
        };

        // Min, Max and the automatic kinds carry no value. Every other kind must have one, and an
        // empty string counts as missing.
        if (Type is not (ThresholdType.AutoMin or ThresholdType.AutoMax or ThresholdType.Min or ThresholdType.Max)
            && string.IsNullOrEmpty(Value))
        {
            throw new ArgumentException("a " + Type + " threshold needs a value", nameof(Value));
        }

        var map = new Dictionary<string, object?> { ["type"] = name };
        // A null value leaves the key out entirely, so reading the map back yields null again.
        if (Value is not null) map["val"] = Value;
        // The default of true is never written. Reading treats a missing key as true, so the value
        // survives a round trip.
        if (!GreaterOrEqual) map["gte"] = false;
        return map;
    }

    /// <summary>Every threshold in the <c>cfvos</c> array, in document order.</summary>
    /// <remarks>
    /// Entries that are not maps are skipped. An unknown type name reads as a formula, and
    /// <c>gte</c> counts only when it is an explicit <see langword="false"/>.
    /// </remarks>
    internal static IReadOnlyList<ConditionalThreshold> ReadAll(IReadOnlyDictionary<string, object?> m)
    {
        var values = new List<ConditionalThreshold>();
        List<object?>? cutOffs = Json.List(m, "cfvos");
        if (cutOffs is not null)
        {
            foreach (object? item in cutOffs)
            {
                // Skipped entries leave no gap in the result, so later thresholds move down a
                // position.
                if (item is not Dictionary<string, object?> cutOff) continue;
                string? type = Json.Str(cutOff, "type");

                // Only a boxed false counts. A missing key, null or any other value reads as true.
                bool greaterOrEqual = cutOff.GetValueOrDefault("gte") is not false;
                object? value = cutOff.GetValueOrDefault("val");
                // A missing or unrecognised type name becomes Formula rather than failing.
                values.Add(new ConditionalThreshold(type switch
                {
                    "min" => ThresholdType.Min,
                    "max" => ThresholdType.Max,
                    "num" => ThresholdType.Number,
                    "percent" => ThresholdType.Percent,
                    "percentile" => ThresholdType.Percentile,
                    "autoMin" => ThresholdType.AutoMin,
                    "autoMax" => ThresholdType.AutoMax,
                    _ => ThresholdType.Formula,
                }, value is null ? null : Convert.ToString(value, CultureInfo.InvariantCulture), greaterOrEqual));
            }
        }
        return values;
    }
}
