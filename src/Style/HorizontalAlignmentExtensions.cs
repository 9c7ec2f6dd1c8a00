/*
 * Converts HorizontalAlignment values to alignment tokens and back; writing is strict while
 * reading is lenient.
 */
namespace Calteto.Sheets.Style;

/// <summary>Wire tokens for <see cref="HorizontalAlignment"/>.</summary>
internal static class HorizontalAlignmentExtensions
{
    /// <summary>
    /// A value outside the enum throws rather than producing a token.
    /// </summary>
    internal static string Token(this HorizontalAlignment value) => value switch
    {
        HorizontalAlignment.General => "general",
        HorizontalAlignment.Left => "left",
        HorizontalAlignment.Center => "center",
        HorizontalAlignment.Right => "right",
        HorizontalAlignment.Fill => "fill",
        HorizontalAlignment.Justify => "justify",
        HorizontalAlignment.CenterContinuous => "centerContinuous",
        HorizontalAlignment.Distributed => "distributed",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// There is no "general" arm: that token, any unrecognised or differently cased token such as
    /// "Left", and null all fall to the default and read as General, so this never throws.
    /// </summary>
    internal static HorizontalAlignment From(string token) => token switch
    {
        "left" => HorizontalAlignment.Left,
        "center" => HorizontalAlignment.Center,
        "right" => HorizontalAlignment.Right,
        "fill" => HorizontalAlignment.Fill,
        "justify" => HorizontalAlignment.Justify,
        "centerContinuous" => HorizontalAlignment.CenterContinuous,
        "distributed" => HorizontalAlignment.Distributed,
        _ => HorizontalAlignment.General,
    };
}
