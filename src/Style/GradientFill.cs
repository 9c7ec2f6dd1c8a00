using System.Runtime.CompilerServices;
using System.Text;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Style;

/// <summary>
/// A blend across the cell: linear at an angle, or a path from an inner
/// rectangle out to the cell's edges.
/// </summary>
public sealed partial record GradientFill
{
    private readonly GradientType _type;

    private readonly int _degree;

    /// <summary>
    /// Starts empty, so a fill built without Stops reads back an empty list, never null.
    /// </summary>
    private readonly ValueList<GradientStop> _stops = ValueList<GradientStop>.Empty;

    private readonly double _left;

    private readonly double _right;

    private readonly double _top;

    private readonly double _bottom;

    /// <summary>Whether the blend is linear or a path.</summary>
    public GradientType Type
    {
        get => _type;
        init
        {
            // Rejects integers cast to the enum that name no member, such as (GradientType)7.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "unknown gradient type");
            }
            _type = value;
        }
    }

    /// <summary>The angle of a linear blend, in degrees.</summary>
    public int Degree
    {
        get => _degree;
        init => _degree = value;
    }

    /// <summary>The blend's stops, as given.</summary>
    public IReadOnlyList<GradientStop> Stops
    {
        get => _stops;
        // A null list throws instead of standing for no stops.
        init => _stops = ValueList<GradientStop>.FromNonNull(value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }

    /// <summary>Where a path gradient begins; a linear one ignores it.</summary>
    public double Left
    {
        get => _left;
        init => _left = value;
    }

    /// <inheritdoc cref="Left"/>
    public double Right
    {
        get => _right;
        init => _right = value;
    }

    /// <inheritdoc cref="Left"/>
    public double Top
    {
        get => _top;
        init => _top = value;
    }

    /// <inheritdoc cref="Left"/>
    public double Bottom
    {
        get => _bottom;
        init => _bottom = value;
    }

    /// <summary>
    /// A linear blend at <paramref name="degree"/>. Stops are placed
    /// evenly, first at zero and last at one.
    /// </summary>
    public static GradientFill Linear(int degree, params Color[] colors) => new()
    {
        Type = GradientType.Linear,
        Degree = degree,
        Stops = EvenStops(colors),
    };

    /// <summary>
    /// A path blend from the cell's centre out to its edges, with stops
    /// placed evenly.
    /// </summary>
    public static GradientFill Path(params Color[] colors) => new()
    {
        Type = GradientType.Path,
        Stops = EvenStops(colors),
        Left = 0.5,
        Right = 0.5,
        Top = 0.5,
        Bottom = 0.5,
    };

    /// <summary>
    /// n colours sit at i / (n - 1), so three give 0, 0.5 and 1. One colour sits at 0 and none
    /// gives no stops, which avoids the zero divisor.
    /// </summary>
    private static GradientStop[] EvenStops(Color[] colors)
    {
        ArgumentNullException.ThrowIfNull(colors);
        var n = colors.Length;
        return colors
            .Select((c, i) => new GradientStop(n <= 1 ? 0.0 : (double)i / (n - 1), c))
            .ToArray();
    }

    public bool Equals(GradientFill? other)
    {
        if (other is null)
        {
            return false;
        }
        // double.Equals makes NaN equal NaN and 0.0 equal -0.0. Stops compare element by element,
        // not as list references.
        return Type == other.Type
            && Degree == other.Degree
            && Left.Equals(other.Left)
            && Right.Equals(other.Right)
            && Top.Equals(other.Top)
            && Bottom.Equals(other.Bottom)
            && Stops.SequenceEqual(other.Stops);
    }

    /// <summary>
    /// The four edges are left out of the hash. Equal fills still agree on Type, Degree and Stops,
    /// so this stays consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Type);
        hash.Add(Degree);
        foreach (var stop in Stops)
        {
            hash.Add(stop);
        }
        return hash.ToHashCode();
    }
}

/// <summary>
/// One spelling per value: the type's simple name, then its properties
/// in declaration order.
/// </summary>
public sealed partial record GradientFill
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GradientFill");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Printing nests into the stops. This throws InsufficientExecutionStackException instead
        // of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Type = ");
        builder.Append(Type);
        builder.Append(", Degree = ");
        builder.Append(Degree);
        builder.Append(", Stops = ");
        builder.Append(Stops);
        builder.Append(", Left = ");
        builder.Append(Left);
        builder.Append(", Right = ");
        builder.Append(Right);
        builder.Append(", Top = ");
        builder.Append(Top);
        builder.Append(", Bottom = ");
        builder.Append(Bottom);
        return true;
    }
}
