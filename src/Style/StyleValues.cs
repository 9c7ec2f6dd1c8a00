using System.Globalization;

namespace Calteto.Sheets.Style;

/// <summary>
/// Helpers over the plain values the style surface uses.
/// </summary>
/// <remarks>
/// <para>
/// No number is rendered with <see cref="double.ToString()"/>: under a culture whose decimal
/// separator is a comma that round-trips as <c>"1,5"</c>, which <c>Double.parseDouble</c> rejects.
/// </para>
/// </remarks>
internal static class StyleValues
{
    /// <summary>The value as a <see cref="double"/>, or <see langword="null"/> when it is not a number.</summary>
    internal static double? AsNumber(object? v) => v switch
    {
        long l => l,
        int i => i,
        double d => d,
        float f => f,
        short s => s,
        byte b => b,
        sbyte s => s,
        uint u => u,
        ulong ul => ul,
        ushort us => us,
        decimal m => (double)m,
        _ => null,
    };

    /// <summary>
    /// Truncates a double toward zero and saturates at the int range; <see cref="double.NaN"/> gives <c>0</c>.
    /// </summary>
    internal static int ToInt(double d)
    {
        // The checks run before the cast so NaN and out-of-range values never reach it; e.g. 3e9
        // gives int.MaxValue and -2.7 gives -2.
        if (double.IsNaN(d))
        {
            return 0;
        }
        // int.MaxValue is exact as a double, so a value equal to it also takes this branch.
        if (d >= int.MaxValue)
        {
            return int.MaxValue;
        }
        if (d <= int.MinValue)
        {
            return int.MinValue;
        }
        return (int)d;
    }

    /// <summary>
    /// Renders a value the way Java's <c>String.valueOf</c> does.
    /// </summary>
    internal static string ToJavaString(object? v) => v switch
    {
        null => "null",
        string s => s,
        bool b => b ? "true" : "false",
        double d => DoubleToString(d),
        // A float keeps its own shortest digits, so 0.1f gives "0.1" and not the widened double's digits.
        float f => Template.TemplateMarkers.JavaText(f),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Renders a double the way Java's <c>Double.toString</c> does: the shortest string that reads
    /// back as the same double.
    /// </summary>
    internal static string DoubleToString(double d)
    {
        if (double.IsNaN(d))
        {
            return "NaN";
        }
        if (double.IsPositiveInfinity(d))
        {
            return "Infinity";
        }
        if (double.IsNegativeInfinity(d))
        {
            return "-Infinity";
        }
        var abs = Math.Abs(d);
        // Plain notation is used only for zero and magnitudes in [1e-3, 1e7); e.g. 0.5 gives "0.5"
        // but 1e7 gives "1.0E7".
        if (abs is 0 || (abs >= 1e-3 && abs < 1e7))
        {
            var fixedText = d.ToString("R", CultureInfo.InvariantCulture);
            // Negative zero is returned explicitly so its sign survives whatever "R" prints for
            // it.
            if (d == 0 && double.IsNegative(d))
            {
                return "-0.0";
            }
            // "R" prints integral values with no point, e.g. 42 as "42"; Java writes "42.0".
            return fixedText.Contains('.') ? fixedText : fixedText + ".0";
        }
        // Java writes a mantissa with a single leading digit, the fewest digits that read back as the
        // same double, and a trailing ".0" when it is integral.
        return Template.TemplateMarkers.JavaText(d);
    }
}
