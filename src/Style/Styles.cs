/*
 * Immutable records describe cell borders: a BorderEdge pairs a line style with a color, and
 * Borders holds five edges plus two nullable diagonal-direction flags. Equality on Borders goes
 * through the resolved diagonal flags, so borders that draw the same lines compare equal even when
 * their raw flags differ. BorderStyleExtensions converts styles to and from their text tokens.
 */
namespace Calteto.Sheets.Style;

public sealed record BorderEdge(BorderStyle Style, Color? Color)
{
	public static BorderEdge None { get; } = new BorderEdge(BorderStyle.None, null);

	/// <summary>
	/// The primary-constructor value is passed through Color.NullIfAutomatic here, and the init
	/// accessor below makes the same call, so a with-expression or object initializer stores the
	/// same form. Record equality compares this field, so two edges whose colors normalize alike
	/// are equal.
	/// </summary>
	private readonly Color? _color = Sheets.Style.Color.NullIfAutomatic(Color);

	public Color? Color
	{
		get => this._color;
		init => this._color = Sheets.Style.Color.NullIfAutomatic(value);
	}

	/// <summary>
	/// An edge whose style is None counts as absent whatever its color. Borders relies on this to
	/// decide whether a diagonal is drawn by default.
	/// </summary>
	public bool IsPresent => this.Style != BorderStyle.None;
}

public sealed record Borders
{
	public static Borders None { get; } = new Borders();

	public BorderEdge Left { get; init; } = BorderEdge.None;
	public BorderEdge Right { get; init; } = BorderEdge.None;
	public BorderEdge Top { get; init; } = BorderEdge.None;
	public BorderEdge Bottom { get; init; } = BorderEdge.None;
	public BorderEdge Diagonal { get; init; } = BorderEdge.None;

	/// <summary>
	/// Null means not set. Both flags are resolved through DiagonalDownDrawn and DiagonalUpDrawn
	/// rather than being read directly.
	/// </summary>
	public bool? DiagonalDown { get; init; }

	public bool? DiagonalUp { get; init; }

	/// <summary>
	/// An explicit DiagonalDown wins. Otherwise the down line is drawn only when the diagonal edge
	/// has a style and DiagonalUp is unset. Example: Diagonal thin with both flags null gives down
	/// true and up false, while DiagonalUp false gives down false and up false.
	/// </summary>
	internal bool DiagonalDownDrawn => this.DiagonalDown ?? (this.Diagonal.IsPresent && this.DiagonalUp is null);

	internal bool DiagonalUpDrawn => this.DiagonalUp is true;

	/// <summary>
	/// Compares the resolved drawn flags rather than the raw nullable ones. A present diagonal with
	/// DiagonalDown null therefore equals the same borders with DiagonalDown true, and GetHashCode
	/// hashes the same members so the two stay consistent.
	/// </summary>
	public bool Equals(Borders? other) =>
		other is not null
		&& Left == other.Left
		&& Right == other.Right
		&& Top == other.Top
		&& Bottom == other.Bottom
		&& Diagonal == other.Diagonal
		&& DiagonalDownDrawn == other.DiagonalDownDrawn
		&& DiagonalUpDrawn == other.DiagonalUpDrawn;

	public override int GetHashCode() =>
		HashCode.Combine(this.Left, this.Right, this.Top, this.Bottom, this.Diagonal, this.DiagonalDownDrawn, this.DiagonalUpDrawn);

	public BorderEdge this[Side side]
	{
		get => side switch
		{
			Side.Left => this.Left,
			Side.Right => this.Right,
			Side.Top => this.Top,
			Side.Bottom => this.Bottom,
			Side.Diagonal => this.Diagonal,
			_ => throw new ArgumentOutOfRangeException(nameof(side), side, "unknown side"),
		};
	}

	/// <summary>
	/// Sets only the four outer sides to one shared edge; Diagonal stays None.
	/// </summary>
	public static Borders Around(BorderStyle style, Color color)
	{
		ArgumentNullException.ThrowIfNull(color);

		var edge = new BorderEdge(style, color);

		return new Borders { Left = edge, Right = edge, Top = edge, Bottom = edge };
	}
}

internal static class BorderStyleExtensions
{
	public static string Token(this BorderStyle value) => value switch
	{
		BorderStyle.None => "none",
		BorderStyle.Thin => "thin",
		BorderStyle.Medium => "medium",
		BorderStyle.Dashed => "dashed",
		BorderStyle.Dotted => "dotted",
		BorderStyle.Thick => "thick",
		BorderStyle.Double => "double",
		BorderStyle.Hair => "hair",
		BorderStyle.MediumDashed => "mediumDashed",
		BorderStyle.DashDot => "dashDot",
		BorderStyle.MediumDashDot => "mediumDashDot",
		BorderStyle.DashDotDot => "dashDotDot",
		BorderStyle.MediumDashDotDot => "mediumDashDotDot",
		BorderStyle.SlantDashDot => "slantDashDot",
		_ => throw new ArgumentOutOfRangeException(nameof(value)),
	};

	/// <summary>
	/// Matching is case-sensitive, and any unknown token, null included, becomes None instead of
	/// throwing. Token, by contrast, throws for an undefined enum value.
	/// </summary>
	public static BorderStyle From(string token) => token switch
	{
		"none" => BorderStyle.None,
		"thin" => BorderStyle.Thin,
		"medium" => BorderStyle.Medium,
		"dashed" => BorderStyle.Dashed,
		"dotted" => BorderStyle.Dotted,
		"thick" => BorderStyle.Thick,
		"double" => BorderStyle.Double,
		"hair" => BorderStyle.Hair,
		"mediumDashed" => BorderStyle.MediumDashed,
		"dashDot" => BorderStyle.DashDot,
		"mediumDashDot" => BorderStyle.MediumDashDot,
		"dashDotDot" => BorderStyle.DashDotDot,
		"mediumDashDotDot" => BorderStyle.MediumDashDotDot,
		"slantDashDot" => BorderStyle.SlantDashDot,
		_ => BorderStyle.None,
	};
}
