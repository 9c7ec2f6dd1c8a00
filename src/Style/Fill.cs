using System.Runtime.CompilerServices;
using System.Text;

namespace Calteto.Sheets.Style;

/// <summary>
/// What lies <em>behind</em> the cell. Two shapes the formats spell
/// differently: a pattern with a colour on each side, or a blend point
/// along the cell's length or spread over its surface.
/// </summary>
public sealed partial record Fill
{
    /// <summary>
    /// Both colours pass through NullIfAutomatic in their init, so Automatic is never held, and a
    /// fill given it equals one given nothing.
    /// </summary>
    private readonly Color? _foreground;

    private readonly Color? _background;

    /// <summary>Nothing: the default.</summary>
    public static Fill None { get; } = new();

    /// <summary>The pattern drawn over the cell.</summary>
    public PatternType Pattern { get; init; }

    /// <summary>
    /// In a solid fill, the colour painted; in a pattern, the thread drawn
    /// over it. Stored only when real, as with colours.
    /// </summary>
    public Color? Foreground
    {
        get => _foreground;
        init => _foreground = Color.NullIfAutomatic(value);
    }

    /// <summary>In a pattern, the ground beneath the thread.</summary>
    public Color? Background
    {
        get => _background;
        init => _background = Color.NullIfAutomatic(value);
    }

    public GradientFill? Gradient { get; init; }

    /// <summary>A fill that paints a colour end to end.</summary>
    public static Fill Solid(Color color)
    {
        ArgumentNullException.ThrowIfNull(color);
        // Solid(Color.Automatic) keeps the Solid pattern but stores no foreground.
        return new() { Pattern = PatternType.Solid, Foreground = color };
    }

    /// <summary>
    /// A null colour converts by throwing ArgumentNullException, through Solid.
    /// </summary>
    public static implicit operator Fill(Color color) => Solid(color);

    /// <summary>
    /// A null gradient converts to a fill equal to None.
    /// </summary>
    public static implicit operator Fill(GradientFill gradient) => new() { Gradient = gradient };
}

/// <summary>
/// One spelling per value: the type's simple name, then its properties
/// in declaration order.
/// </summary>
public sealed partial record Fill
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("Fill");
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
        // Printing nests into the colours and the gradient. This throws
        // InsufficientExecutionStackException instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Pattern = ");
        builder.Append(Pattern);
        builder.Append(", Foreground = ");
        builder.Append(Foreground);
        builder.Append(", Background = ");
        builder.Append(Background);
        builder.Append(", Gradient = ");
        builder.Append(Gradient);
        return true;
    }
}
