using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

/// <summary>
/// Matches a cell by its formatting rather than its text. A null field does not take part in
/// the match; a cell must match every set field.
/// </summary>
public sealed record FindFormat
{
    public Color? FillColor { get; init; }
    public Color? FontColor { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    /// <summary>The number format as the string the cell carries, e.g. <c>0.00</c>.</summary>
    public string? NumberFormat { get; init; }

    /// <summary>True when none of the criteria is set.</summary>
    public bool IsEmpty =>
        FillColor is null && FontColor is null && Bold is null && Italic is null && NumberFormat is null;

    /// <summary>The format as JSON for the engine.</summary>
    internal string ToJson()
    {
        // Only fields that are set become keys, so an unset field is left out of the JSON rather
        // than sent as null. The key names must be the ones the engine reads.
        var dictionary = new Dictionary<string, object?>();
        if (FillColor is not null) dictionary["fillFgRgb"] = RgbHex(FillColor, "fillColor");
        if (FontColor is not null) dictionary["fontRgb"] = RgbHex(FontColor, "fontColor");
        if (Bold is not null) dictionary["bold"] = Bold.Value;
        if (Italic is not null) dictionary["italic"] = Italic.Value;
        if (NumberFormat is not null) dictionary["numFmtCode"] = NumberFormat;
        return Json.Encode(dictionary, "find format");
    }

    /// <summary>
    /// The what argument only names the field in the error message.
    /// </summary>
    private static string RgbHex(Color c, string what)
    {
        // The hex spelling carries no theme index, so a theme color is rejected rather than
        // silently losing its theme link.
        if (!c.IsRgb) throw new ArgumentException($"FindFormat.{what} must be an RGB color, got {c}");
        return c.ToHex();
    }
}

/// <summary>
/// How <c>Worksheet.Find</c> compares a cell with what it is given. The default matches in any
/// letter case, with the needle anywhere in the cell, taken literally.
/// </summary>
public sealed record FindOptions
{
    public bool MatchCase { get; init; }
    public bool MatchEntireCell { get; init; }
    /// <summary>
    /// <c>*</c> matches any run of characters, <c>?</c> one character, <c>~</c> escapes the
    /// next one. Combining it with <see cref="UseRegex"/> is an error.
    /// </summary>
    public bool UseWildcards { get; init; }
    /// <summary>
    /// <c>Regex.IsMatch</c> grammar - a .NET extension, not Excel's wildcards. Combining it
    /// with <see cref="UseWildcards"/> is an error.
    /// </summary>
    public bool UseRegex { get; init; }
    /// <summary>
    /// Restricts the search to cells carrying this formatting. Cannot be combined with
    /// <see cref="UseRegex"/>.
    /// </summary>
    public FindFormat? Format { get; init; }

    /// <summary>
    /// Shared default instance; the init-only properties keep it from being changed through this
    /// reference.
    /// </summary>
    internal static readonly FindOptions Default = new();

    /// <summary>
    /// Rejects option combinations the search cannot honour. It throws ArgumentException for
    /// conflicting flags and NotSupportedException for a regex search that also matches a format.
    /// </summary>
    internal void Validate()
    {
        if (UseRegex && UseWildcards)
            throw new ArgumentException("UseRegex and UseWildcards cannot both be set");
        // A format search runs in the native engine, which does not know .NET's regex grammar.
        if (UseRegex && Format is not null)
            throw new NotSupportedException("a regular-expression search cannot also match a format");
    }
}
