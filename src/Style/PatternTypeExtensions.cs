/*
 * Converts PatternType values to fill-pattern tokens and back through two hand-written switches
 * that must be kept in step; Token throws on a value outside the enum, while From never throws.
 */
namespace Calteto.Sheets.Style;

/// <summary>Wire tokens for <see cref="PatternType"/>.</summary>
internal static class PatternTypeExtensions
{
    /// <summary>
    /// Each of the nineteen members has its own arm, and gray125 and gray0625 keep their digits as
    /// written; though declared public, the method is reachable only inside the assembly because
    /// its class is internal.
    /// </summary>
    public static string Token(this PatternType value) => value switch
    {
        PatternType.None => "none",
        PatternType.Solid => "solid",
        PatternType.MediumGray => "mediumGray",
        PatternType.DarkGray => "darkGray",
        PatternType.LightGray => "lightGray",
        PatternType.DarkHorizontal => "darkHorizontal",
        PatternType.DarkVertical => "darkVertical",
        PatternType.DarkDown => "darkDown",
        PatternType.DarkUp => "darkUp",
        PatternType.DarkGrid => "darkGrid",
        PatternType.DarkTrellis => "darkTrellis",
        PatternType.LightHorizontal => "lightHorizontal",
        PatternType.LightVertical => "lightVertical",
        PatternType.LightDown => "lightDown",
        PatternType.LightUp => "lightUp",
        PatternType.LightGrid => "lightGrid",
        PatternType.LightTrellis => "lightTrellis",
        PatternType.Gray125 => "gray125",
        PatternType.Gray0625 => "gray0625",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Every token that Token produces maps back to the same member, so a round trip keeps the
    /// value. An unknown, null or differently cased token becomes None, so "Solid" reads as no fill
    /// rather than a solid one.
    /// </summary>
    public static PatternType From(string token) => token switch
    {
        "none" => PatternType.None,
        "solid" => PatternType.Solid,
        "mediumGray" => PatternType.MediumGray,
        "darkGray" => PatternType.DarkGray,
        "lightGray" => PatternType.LightGray,
        "darkHorizontal" => PatternType.DarkHorizontal,
        "darkVertical" => PatternType.DarkVertical,
        "darkDown" => PatternType.DarkDown,
        "darkUp" => PatternType.DarkUp,
        "darkGrid" => PatternType.DarkGrid,
        "darkTrellis" => PatternType.DarkTrellis,
        "lightHorizontal" => PatternType.LightHorizontal,
        "lightVertical" => PatternType.LightVertical,
        "lightDown" => PatternType.LightDown,
        "lightUp" => PatternType.LightUp,
        "lightGrid" => PatternType.LightGrid,
        "lightTrellis" => PatternType.LightTrellis,
        "gray125" => PatternType.Gray125,
        "gray0625" => PatternType.Gray0625,
        _ => PatternType.None,
    };
}
