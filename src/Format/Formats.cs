using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Format;

/// <summary>Native locale-aware number formatting and typed-input parsing.</summary>
public static class Formats
{
    /// <summary>
    /// Loads the native library before any formatting or parsing call.
    /// </summary>
    static Formats()
    {
        CaltetoNative.Load();
    }

    /// <summary>Format a value with a number-format code.</summary>
    public static string Format(double value, string code)
    {
        return CaltetoNative.FormatNumber(value, code);
    }

    /// <summary>Format a value with a number-format code for a specific locale.</summary>
    public static string Format(double value, string code, string localeTag)
    {
        return CaltetoNative.FormatNumberLocalized(value, code, localeTag);
    }

    /// <summary>
    /// Parse typed text into a number, a date serial, a boolean, a
    /// formula or text.
    /// </summary>
    public static ParsedValue Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The native side answers with a JSON object carrying kind, number and text.
        return ParsedValue.FromJson(CaltetoNative.ParseInput(text));
    }
}

/// <summary>The outcome of <see cref="Formats.Parse"/>.</summary>
public sealed record ParsedValue(ParsedValue.InputKind Kind, double Number, string Text)
{
    /// <summary>How the typed text was understood.</summary>
    public enum InputKind
    {
        Number,
        Date,
        Bool,
        Text,
        Formula,
    }

    /// <summary>The truth value, for <see cref="InputKind.Bool"/>.</summary>
    public bool BooleanValue => Kind == InputKind.Bool && Number != 0;

    internal static ParsedValue FromJson(string json)
    {
        Dictionary<string, object?> m = Json.Decode(json, "parsed value");
        string kind = Json.Str(m, "kind")!;
        // An unknown or missing kind throws ArgumentException, not CaltetoException.
        InputKind k = kind switch
        {
            "NUMBER" => InputKind.Number,
            "DATE" => InputKind.Date,
            "BOOL" => InputKind.Bool,
            "TEXT" => InputKind.Text,
            "FORMULA" => InputKind.Formula,
            _ => throw new ArgumentException("No enum constant ParsedValue.Kind." + kind),
        };
        // A missing or non-numeric number becomes NaN.
        double number = Json.Num(m, "number") ?? double.NaN;
        // Text is null when the key is absent, even though the property is declared non-nullable.
        string? text = Json.Str(m, "text");
        return new ParsedValue(k, number, text!);
    }
}
