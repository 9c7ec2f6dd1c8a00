// A stand-in for the native calteto engine: reads text as typed into a cell (numbers, percentages, dates, booleans, formulas).
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calteto.Engine.Formulas;

public static class InputParser
{
    static readonly Regex NumberRx = new(@"^([+-]?)\s*\$?\s*(\(?)(\d{1,3}(?:,\d{3})+(?:\.\d*)?|\d*\.?\d+(?:[eE][+-]?\d+)?|\d+\.)(\)?)\s*(%?)$", RegexOptions.CultureInvariant);

    static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy/M/d",
        "M/d/yyyy", "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss", "M/d/yy", "d-MMM-yyyy", "d-MMM-yy", "d MMM yyyy", "MMM d, yyyy", "MMMM d, yyyy",
    ];
    static readonly string[] TimeFormats = ["H:mm", "H:mm:ss", "h:mm tt", "h:mm:ss tt"];

    /// <summary>The kind (NUMBER, DATE, BOOL, TEXT or FORMULA), the number (serial for a date, 1/0 for a bool) and the text.</summary>
    public static (string Kind, double? Number, string Text) Parse(string text)
    {
        if (text.Length > 1 && text[0] == '=') return ("FORMULA", null, text[1..]);
        if (text.StartsWith('\'')) return ("TEXT", null, text[1..]);
        string t = text.Trim();
        if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return ("BOOL", 1, text);
        if (t.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return ("BOOL", 0, text);
        if (TryPlainNumber(t, out double d)) return ("NUMBER", d, text);
        if (TryDate(t, out d)) return ("DATE", d, text);
        return ("TEXT", null, text);
    }

    /// <summary>A number or a date/time as text coerces to its value (1900 system).</summary>
    public static bool TryNumber(string text, out double value)
    {
        string t = text.Trim();
        return TryPlainNumber(t, out value) || TryDate(t, out value);
    }

    static bool TryPlainNumber(string t, out double value)
    {
        value = 0;
        var m = NumberRx.Match(t);
        if (!m.Success || m.Groups[2].Length != m.Groups[4].Length) return false;
        if (!double.TryParse(m.Groups[3].Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
        if (m.Groups[1].Value == "-" || m.Groups[2].Length > 0) value = -value;
        if (m.Groups[5].Length > 0) value /= 100;
        return true;
    }

    static bool TryDate(string t, out double serial)
    {
        serial = 0;
        if (DateTime.TryParseExact(t, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dt))
        {
            serial = DateSerial.ToSerial(dt, false);
            return true;
        }
        if (DateTime.TryParseExact(t, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dt))
        {
            serial = dt.TimeOfDay.TotalDays;
            return true;
        }
        return false;
    }
}
