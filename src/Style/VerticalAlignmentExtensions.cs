/*
 * Converts VerticalAlignment values to alignment tokens and back, with Bottom as the fallback when
 * reading.
 */
namespace Calteto.Sheets.Style;

/// <summary>Wire tokens for <see cref="VerticalAlignment"/>.</summary>
internal static class VerticalAlignmentExtensions
{
    internal static string Token(this VerticalAlignment value) => value switch
    {
        VerticalAlignment.Bottom => "bottom",
        VerticalAlignment.Top => "top",
        VerticalAlignment.Center => "center",
        VerticalAlignment.Justify => "justify",
        VerticalAlignment.Distributed => "distributed",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// There is no "bottom" arm: that token falls to the default and gives Bottom, as does null or
    /// any unknown or differently cased token such as "Top".
    /// </summary>
    internal static VerticalAlignment From(string token) => token switch
    {
        "top" => VerticalAlignment.Top,
        "center" => VerticalAlignment.Center,
        "justify" => VerticalAlignment.Justify,
        "distributed" => VerticalAlignment.Distributed,
        _ => VerticalAlignment.Bottom,
    };
}
