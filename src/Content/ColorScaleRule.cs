using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Content;

/// <summary>
/// A colour scale. Every cell of the tested range is coloured along a ramp of two or three
/// colours between chosen ends. It is immutable once constructed.
/// </summary>
public sealed record ColorScaleRule : ConditionalFormat
{
    private readonly ValueList<ColorScalePoint> _points;

    /// <summary>
    /// Builds a colour scale from its points. Every other constructor here goes through this
    /// form.
    /// </summary>
    /// <param name="points">
    /// Two points for a two-colour scale or three for a three-colour one, ordered from lowest to
    /// highest. Each point carries its own colour. Required.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="points"/> holds neither two nor three points.</exception>
    public ColorScaleRule(IReadOnlyList<ColorScalePoint> points)
    {
        _points = Own(points, nameof(points));
    }

    /// <summary>
    /// Two or three points, lowest value first. Each one carries its own colour.
    /// </summary>
    public IReadOnlyList<ColorScalePoint> Points
    {
        get => _points;
        // The init accessor checks the count too, so a with expression cannot produce a scale of
        // the wrong size.
        init => _points = Own(value, nameof(value));
    }

    private static ValueList<ColorScalePoint> Own(IReadOnlyList<ColorScalePoint>? points, string name)
    {
        ArgumentNullException.ThrowIfNull(points, name);
        var owned = ValueList<ColorScalePoint>.FromNonNull(points, name);
        int count = owned.Count;
        // Two points give a two-colour ramp and three give a ramp through a midpoint. No other
        // count is accepted.
        if (count is < 2 or > 3)
            throw new ArgumentException("a colour scale has two or three points", name);
        return owned;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// The comparison is structural: the points are compared element by element, each by its
    /// own value equality.
    /// </remarks>
    public bool Equals(ColorScaleRule? other) => other is not null
                                             && base.Equals(other)
                                             && Points.SequenceEqual(other.Points);

    /// <inheritdoc/>
    /// <remarks>
    /// The hash is computed element by element, so that it agrees with
    /// <see cref="Equals(ColorScaleRule)"/>.
    /// </remarks>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(base.GetHashCode());
        // Points are added in order, so the same points in a different order hash differently,
        // just as SequenceEqual treats them as unequal.
        foreach (ColorScalePoint point in Points) hash.Add(point);
        return hash.ToHashCode();
    }

    /// <summary>
    /// A colour scale between two ends.
    /// </summary>
    /// <param name="min">The colour at the lowest value. Required.</param>
    /// <param name="max">The colour at the highest value. Required.</param>
    /// <returns>The rule.</returns>
    public static ColorScaleRule TwoColor(Color min, Color max) => new(new[]
    {
        new ColorScalePoint(ConditionalThreshold.Min, min),
        new ColorScalePoint(ConditionalThreshold.Max, max),
    });

    /// <summary>
    /// A colour scale through a midpoint.
    /// </summary>
    /// <param name="min">The colour at the lowest value. Required.</param>
    /// <param name="mid">The colour at the midpoint. Required.</param>
    /// <param name="max">The colour at the highest value. Required.</param>
    /// <returns>The rule.</returns>
    /// <remarks>
    /// The midpoint is always the 50th percentile.
    /// </remarks>
    public static ColorScaleRule ThreeColor(Color min, Color mid, Color max) => new(new[]
    {
        new ColorScalePoint(ConditionalThreshold.Min, min),
        new ColorScalePoint(new ConditionalThreshold(ThresholdType.Percentile, "50"), mid),
        new ColorScalePoint(ConditionalThreshold.Max, max),
    });

    internal override void Write(Dictionary<string, object?> m)
    {
        m["type"] = "colorScale";
        var colors = new List<object?>();
        var cutOffs = new List<object?>();
        foreach (ColorScalePoint point in Points)
        {
            colors.Add(Token(point.Color));
            // Passing false means a point with an automatic threshold makes writing throw.
            cutOffs.Add(point.Threshold.ToMap(dataBar: false));
        }
        // Colours and cfvos are filled in the same order because Read pairs them by position.
        m["colorScale"] = colors;
        m["cfvos"] = cutOffs;
    }

    internal static ColorScaleRule Read(IReadOnlyDictionary<string, object?> m)
    {
        var cutOffs = ConditionalThreshold.ReadAll(m);
        var points = new List<ColorScalePoint>();
        List<object?>? colors = Json.List(m, "colorScale");

        // The number of colours decides the number of points, up to three. Thresholds and
        // colours pair by position, so point i is cut-off i with colour i.
        if (colors is not null)
        {
            // Colours beyond the third are dropped. Any cut-offs beyond the colour count are
            // ignored.
            int count = Math.Min(colors.Count, 3);
            for (int i = 0; i < count; i++)
            {
                // A missing cut-off is filled by position: Min for the first, Max for the last,
                // and the 50th percentile between them. For example, three colours with one
                // cut-off give that cut-off, then percentile 50, then Max.
                ConditionalThreshold cutOff = i < cutOffs.Count ? cutOffs[i] : i == 0
                    ? ConditionalThreshold.Min
                    : i == count - 1
                        ? ConditionalThreshold.Max
                        : new ConditionalThreshold(ThresholdType.Percentile, "50");
                // A colour that cannot be read becomes Automatic instead of failing.
                points.Add(new ColorScalePoint(cutOff, ColorOf(colors[i]) ?? Color.Automatic));
            }
        }

        // Fallback for bad input.
        while (points.Count < 2)
            points.Add(new ColorScalePoint(points.Count == 0 ? ConditionalThreshold.Min
                                                              : ConditionalThreshold.Max, Color.Automatic));

        // The point count is now between two and three, so the constructor's check passes.
        return new ColorScaleRule(points);
    }
}
