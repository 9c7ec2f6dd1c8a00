using System.Runtime.CompilerServices;
using System.Text;

namespace Calteto.Sheets.Style;

/// <summary>
/// How the text inside a cell is drawn. Naming a different family drops
/// a theme scheme carried over from the font it was copied from.
/// </summary>
public sealed partial record Font
{
    private string? _name = "Calibri";

    private string? _scheme;

    /// <summary>
    /// Which instance last set Scheme. A record copy carries this field over unchanged, so in a
    /// copy it still points at the source.
    /// </summary>
    private SchemeMark _schemeGivenBy;

    private readonly Color? _color;

    /// <summary>The font family; Calibri unless named.</summary>
    public string? Name
    {
        get => _name;
        init
        {
            // A family change made on a copy drops the scheme it inherited. A scheme set in the
            // same initializer belongs to this instance and survives in either order. With Scheme
            // "minor", font with { Name = "Arial" } gives no scheme, while Name = "calibri" keeps
            // it.
            if (_schemeGivenBy.By != (object)this && !SameFont(_name, value))
            {
                _scheme = null;
            }
            _name = value;
        }
    }

    /// <summary>
    /// Whether two family names name the same face, an unnamed one
    /// counting as Calibri and case not counting at all.
    /// </summary>
    private static bool SameFont(string? was, string? now)
        => string.Equals(string.IsNullOrEmpty(was) ? "Calibri" : was, string.IsNullOrEmpty(now) ? "Calibri" : now, StringComparison.OrdinalIgnoreCase);

    /// <summary>Its size in points.</summary>
    public double Size { get; init; } = 11.0;

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    public bool Strikethrough { get; init; }

    public Underline Underline { get; init; }

    /// <summary>Stored only when real, as with colours.</summary>
    public Color? Color
    {
        get => _color;
        // Qualified because the property named Color hides the type inside this record.
        init => _color = Style.Color.NullIfAutomatic(value);
    }

    public FontVertical Vertical { get; init; } = FontVertical.Baseline;

    /// <summary>The script the family belongs to; zero is ANSI.</summary>
    public int Charset { get; init; } = 0;

    /// <summary>A font family class: zero names none.</summary>
    public int Family { get; init; } = 0;

    /// <summary>Which theme font this one defers to: <c>major</c> or <c>minor</c>.</summary>
    public string? Scheme
    {
        get => _scheme;
        init { _scheme = value; _schemeGivenBy = new(this); }
    }
}

/// <summary>
/// One spelling per value: the type's simple name, then its properties
/// in declaration order.
/// </summary>
public sealed partial record Font
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("Font");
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
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", Size = ");
        // Doubles print through their own ToString, so the decimal separator follows the current
        // culture.
        builder.Append(Size);
        builder.Append(", Bold = ");
        builder.Append(Bold);
        builder.Append(", Italic = ");
        builder.Append(Italic);
        builder.Append(", Strikethrough = ");
        builder.Append(Strikethrough);
        builder.Append(", Underline = ");
        builder.Append(Underline);
        builder.Append(", Color = ");
        builder.Append(Color);
        builder.Append(", Vertical = ");
        builder.Append(Vertical);
        builder.Append(", Charset = ");
        builder.Append(Charset);
        builder.Append(", Family = ");
        builder.Append(Family);
        builder.Append(", Scheme = ");
        builder.Append(Scheme);
        return true;
    }

    /// <summary>Records which instance set <see cref="Scheme"/>.</summary>
    private readonly struct SchemeMark : IEquatable<SchemeMark>
    {
        public SchemeMark(object by) => By = by;

        public object By { get; }

        /// <summary>
        /// Never compares: two records whose only recorded difference is
        /// who wrote their scheme define nothing different.
        /// </summary>
        public bool Equals(SchemeMark other) => true;

        public override bool Equals(object? obj) => obj is SchemeMark;

        /// <summary>
        /// A constant hash, to agree with Equals always being true, so the mark never affects
        /// record hashing either.
        /// </summary>
        public override int GetHashCode() => 0;
    }
}
