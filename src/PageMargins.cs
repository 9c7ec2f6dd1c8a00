namespace Calteto.Sheets;

/// <summary>Page margins in inches.</summary>
/// <param name="Left">Left margin in inches.</param>
/// <param name="Right">Right margin in inches.</param>
/// <param name="Top">Top margin in inches.</param>
/// <param name="Bottom">Bottom margin in inches.</param>
/// <param name="Header">Header distance from the top edge in inches.</param>
/// <param name="Footer">Footer distance from the bottom edge in inches.</param>
public sealed record PageMargins(double Left, double Right, double Top, double Bottom, double Header, double Footer);
