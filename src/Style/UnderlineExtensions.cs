/*
 * Converts Underline values to underline tokens and back, throwing on an undefined value when
 * writing and falling back to None when reading.
 */
namespace Calteto.Sheets.Style;

/// <summary>Wire tokens for <see cref="Underline"/>.</summary>
internal static class UnderlineExtensions
{
    public static string Token(this Underline value) => value switch
    {
        Underline.None => "none",
        Underline.Single => "single",
        Underline.Double => "double",
        Underline.SingleAccounting => "singleAccounting",
        Underline.DoubleAccounting => "doubleAccounting",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// A token outside the five known ones, or null, reads as None, so an unrecognised underline
    /// style is dropped rather than reported.
    /// </summary>
    public static Underline From(string token) => token switch
    {
        "none" => Underline.None,
        "single" => Underline.Single,
        "double" => Underline.Double,
        "singleAccounting" => Underline.SingleAccounting,
        "doubleAccounting" => Underline.DoubleAccounting,
        _ => Underline.None,
    };
}
