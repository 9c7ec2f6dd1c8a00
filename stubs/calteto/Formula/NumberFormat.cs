// A stand-in for the native calteto engine: number-format codes, date serials and the locales it knows.
using System.Globalization;
using System.Text;

namespace Calteto.Engine.Formulas;

/// <summary>Separators and names a locale formats with.</summary>
public sealed record FormatLocale(char Decimal, string Group, string[] Months, string[] Days)
{
    static readonly FormatLocale English = new('.', ",",
        ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"],
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"]);
    static readonly FormatLocale German = new(',', ".",
        ["Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember"],
        ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"]);
    static readonly FormatLocale French = new(',', "\u00A0",
        ["janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre"],
        ["dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi"]);

    public static FormatLocale Invariant => English;

    /// <summary>The locale for a BCP-47 tag (en, de and fr), or null for one the stand-in does not know.</summary>
    public static FormatLocale? Find(string tag) => Language(tag) switch { "en" => English, "de" => German, "fr" => French, _ => null };

    public static string Language(string tag) => tag.Split('-', '_')[0].ToLowerInvariant();
}

/// <summary>Serials count days from 1899-12-30 (1900 system) or 1904-01-01, as the library does.</summary>
public static class DateSerial
{
    static DateTime Epoch(bool date1904) => date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30);

    public static double ToSerial(DateTime date, bool date1904) => (date - Epoch(date1904)).TotalDays;

    public static DateTime FromSerial(double serial, bool date1904) =>
        Epoch(date1904).AddMilliseconds(Math.Round(Math.Clamp(serial, -1e6, 3e6) * 86400000));
}

public static class NumberFormat
{
    public static FormatLocale Invariant => FormatLocale.Invariant;

    /// <summary>The General format: up to ten significant digits, scientific when very large or small.</summary>
    public static string General(double v, FormatLocale loc)
    {
        if (v == 0) return "0";
        double abs = Math.Abs(v);
        string s;
        if (abs >= 1e11 || abs < 1e-9) s = v.ToString("0.#####E+00", CultureInfo.InvariantCulture);
        else
        {
            int intDigits = (int)Math.Floor(Math.Log10(abs)) + 1;
            int decimals = Math.Clamp(10 - Math.Max(intDigits, 1), 0, 15);
            s = Math.Round(v, decimals, MidpointRounding.AwayFromZero).ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
        }
        return loc.Decimal == '.' ? s : s.Replace('.', loc.Decimal);
    }

    enum K { Literal, Digit, Point, Comma, Percent, Exp, Date, At, General }
    readonly record struct El(K Kind, string Text);

    /// <summary>Formats a number with a format code. Throws FormatException for a code it cannot read.</summary>
    public static string Format(double value, string code, FormatLocale loc, bool date1904)
    {
        var sections = Split(code);
        if (sections.Count > 4) throw new FormatException("a number format has at most four sections");
        string section = sections[0];
        bool minus = value < 0;
        if (sections.Count >= 2 && value < 0) { section = sections[1]; minus = false; value = -value; }
        else if (sections.Count >= 3 && value == 0) section = sections[2];
        var els = Tokenize(section);
        string body = els.Any(e => e.Kind == K.Date) ? Dates(value, els, loc, date1904) : Numbers(Math.Abs(value), els, loc);
        return minus && !els.Any(e => e.Kind == K.Date) ? "-" + body : body;
    }

    /// <summary>Text through a code: the fourth section, or a single section with '@'; otherwise the text itself.</summary>
    public static string FormatText(string text, string code)
    {
        var sections = Split(code);
        string? section = sections.Count == 4 ? sections[3] : sections.Count == 1 && sections[0].Contains('@') ? sections[0] : null;
        if (section is null) return text;
        var sb = new StringBuilder();
        foreach (var e in Tokenize(section)) sb.Append(e.Kind == K.At ? text : e.Kind == K.Literal ? e.Text : "");
        return sb.ToString();
    }

    static List<string> Split(string code)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            if (c == ';') { list.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
            if (c == '\\' && i + 1 < code.Length) sb.Append(code[++i]);
            else if (c == '"' || c == '[')
            {
                char end = c == '"' ? '"' : ']';
                int j = code.IndexOf(end, i + 1);
                if (j < 0) throw new FormatException("unterminated " + c + " in number format");
                sb.Append(code, i + 1, j - i);
                i = j;
            }
        }
        list.Add(sb.ToString());
        return list;
    }

    static List<El> Tokenize(string s)
    {
        var els = new List<El>();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            char lower = char.ToLowerInvariant(c);
            if (c == '"') { int j = s.IndexOf('"', i + 1); els.Add(new(K.Literal, s[(i + 1)..j])); i = j; }
            else if (c == '\\' && i + 1 < s.Length) els.Add(new(K.Literal, s[++i].ToString()));
            else if (c == '[')
            {
                int j = s.IndexOf(']', i);
                string inner = s[(i + 1)..j];
                if (inner.Length > 0 && inner.All(ch => "hmsHMS".Contains(ch))) els.Add(new(K.Date, "[" + inner.ToLowerInvariant() + "]"));
                else if (inner.StartsWith('$')) els.Add(new(K.Literal, inner[1..].Split('-')[0]));
                i = j;
            }
            else if (c == '_' && i + 1 < s.Length) { els.Add(new(K.Literal, " ")); i++; }
            else if (c == '*' && i + 1 < s.Length) i++;
            else if (c is '0' or '#' or '?') els.Add(new(K.Digit, c.ToString()));
            else if (c == '.') els.Add(new(K.Point, "."));
            else if (c == ',') els.Add(new(K.Comma, ","));
            else if (c == '%') els.Add(new(K.Percent, "%"));
            else if (c == '@') els.Add(new(K.At, "@"));
            else if (lower == 'e' && i + 1 < s.Length && (s[i + 1] == '+' || s[i + 1] == '-')) { els.Add(new(K.Exp, "E" + s[i + 1])); i++; }
            else if (string.Compare(s, i, "General", 0, 7, StringComparison.OrdinalIgnoreCase) == 0) { els.Add(new(K.General, "")); i += 6; }
            else if (string.Compare(s, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0) { els.Add(new(K.Date, "AM/PM")); i += 4; }
            else if (string.Compare(s, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0) { els.Add(new(K.Date, "A/P")); i += 2; }
            else if ("ymdhs".Contains(lower))
            {
                int j = i;
                while (j < s.Length && char.ToLowerInvariant(s[j]) == lower) j++;
                els.Add(new(K.Date, new string(lower, j - i)));
                i = j - 1;
            }
            else els.Add(new(K.Literal, c.ToString()));
        }
        return els;
    }

    static string Numbers(double value, List<El> els, FormatLocale loc)
    {
        if (!els.Any(e => e.Kind == K.Digit))
        {
            var text = new StringBuilder();
            foreach (var e in els) text.Append(e.Kind is K.General or K.At ? General(value, loc) : e.Text);
            return text.ToString();
        }
        int exp = els.FindIndex(e => e.Kind == K.Exp);
        int point = els.FindIndex(e => e.Kind == K.Point);
        int end = exp < 0 ? els.Count : exp;
        int intEnd = point >= 0 && point < end ? point : end;
        var digitIdx = Enumerable.Range(0, els.Count).Where(i => els[i].Kind == K.Digit).ToList();
        var intPh = digitIdx.Where(i => i < intEnd).ToList();
        var fracPh = digitIdx.Where(i => i > intEnd && i < end).ToList();
        var expPh = digitIdx.Where(i => i > end).ToList();
        value *= Math.Pow(100, els.Count(e => e.Kind == K.Percent));
        bool thousands = false;
        var scaling = new HashSet<int>();
        foreach (int i in Enumerable.Range(0, els.Count).Where(i => els[i].Kind == K.Comma))
        {
            bool digitBefore = intPh.Count > 0 && i > intPh[0] && i < intEnd;
            bool digitAfter = intPh.Any(p => p > i);
            if (digitBefore && digitAfter) thousands = true;
            else if (intPh.Count > 0 && i > intPh[^1] && (i < end || fracPh.Count == 0)) { value /= 1000; scaling.Add(i); }
        }
        int exponent = 0;
        if (exp >= 0 && value != 0)
        {
            exponent = (int)Math.Floor(Math.Log10(value));
            value /= Math.Pow(10, exponent);
            if (Math.Round(value, fracPh.Count) >= 10) { value /= 10; exponent++; }
        }
        string fixedText = Math.Round(value, Math.Min(fracPh.Count, 15), MidpointRounding.AwayFromZero).ToString("F" + fracPh.Count, CultureInfo.InvariantCulture);
        string intDigits = fixedText.Split('.')[0];
        string fracDigits = fixedText.Contains('.') ? fixedText.Split('.')[1] : "";
        if (intDigits == "0") intDigits = "";
        int minInt = intPh.Count(i => els[i].Text == "0");
        intDigits = intDigits.PadLeft(minInt, '0');
        var slots = new string[els.Count];
        if (thousands)
        {
            var grouped = new StringBuilder();
            for (int k = 0; k < intDigits.Length; k++)
            {
                if (k > 0 && (intDigits.Length - k) % 3 == 0) grouped.Append(loc.Group);
                grouped.Append(intDigits[k]);
            }
            for (int k = 0; k < intPh.Count; k++) slots[intPh[k]] = k == 0 ? grouped.ToString() : "";
        }
        else
        {
            int d = intDigits.Length;
            for (int k = intPh.Count - 1; k >= 0; k--)
            {
                string ph = els[intPh[k]].Text;
                if (k == 0) slots[intPh[k]] = d > 0 ? intDigits[..d] : ph == "?" ? " " : "";
                else slots[intPh[k]] = d > 0 ? intDigits[--d].ToString() : ph == "?" ? " " : "";
            }
        }
        int keep = fracPh.Count;
        while (keep > 0 && els[fracPh[keep - 1]].Text != "0" && fracDigits[keep - 1] == '0') keep--;
        for (int k = 0; k < fracPh.Count; k++)
            slots[fracPh[k]] = k < keep ? fracDigits[k].ToString() : els[fracPh[k]].Text == "?" ? " " : "";
        if (exp >= 0)
        {
            string e = Math.Abs(exponent).ToString(CultureInfo.InvariantCulture).PadLeft(expPh.Count(i => els[i].Text == "0"), '0');
            slots[exp] = "E" + (exponent < 0 ? "-" : els[exp].Text == "E+" ? "+" : "");
            for (int k = 0; k < expPh.Count; k++) slots[expPh[k]] = k == 0 ? e : "";
        }
        var sb = new StringBuilder();
        for (int i = 0; i < els.Count; i++)
        {
            var el = els[i];
            sb.Append(el.Kind switch
            {
                K.Digit or K.Exp => slots[i],
                K.Point => i == point ? loc.Decimal.ToString() : ".",
                K.Comma => thousands || scaling.Contains(i) ? "" : ",",
                K.Percent => "%",
                K.At => General(value, loc),
                _ => el.Text,
            });
        }
        return sb.ToString();
    }

    static string Dates(double serial, List<El> els, FormatLocale loc, bool date1904)
    {
        int point = els.FindIndex(e => e.Kind == K.Point);
        int fraction = point >= 0 ? els.Skip(point + 1).TakeWhile(e => e.Kind == K.Digit).Count() : 0;
        double ms = Math.Round(serial * 86400000 / Math.Pow(10, 3 - fraction)) * Math.Pow(10, 3 - fraction);
        var dt = DateSerial.FromSerial(ms / 86400000, date1904);
        bool ampm = els.Any(e => e.Text is "AM/PM" or "A/P");
        var sb = new StringBuilder();
        for (int i = 0; i < els.Count; i++)
        {
            var e = els[i];
            string t = e.Text;
            if (e.Kind == K.Point && fraction > 0)
            {
                sb.Append(loc.Decimal).Append(dt.Millisecond.ToString("000", CultureInfo.InvariantCulture)[..fraction]);
                i += fraction;
                continue;
            }
            if (e.Kind != K.Date) { sb.Append(e.Kind == K.Literal ? t : e.Kind == K.Digit ? "" : t); continue; }
            bool minute = t[0] == 'm' && t.Length <= 2 && (Near(els, i, -1, 'h') || Near(els, i, 1, 's'));
            sb.Append(t switch
            {
                "[h]" or "[hh]" => Math.Floor(ms / 3600000).ToString(CultureInfo.InvariantCulture),
                "[m]" or "[mm]" => Math.Floor(ms / 60000).ToString(CultureInfo.InvariantCulture),
                "[s]" or "[ss]" => Math.Floor(ms / 1000).ToString(CultureInfo.InvariantCulture),
                "AM/PM" => dt.Hour < 12 ? "AM" : "PM",
                "A/P" => dt.Hour < 12 ? "A" : "P",
                _ when minute => Pad(dt.Minute, t.Length),
                _ => t[0] switch
                {
                    'y' => t.Length <= 2 ? (dt.Year % 100).ToString("00", CultureInfo.InvariantCulture) : dt.Year.ToString(CultureInfo.InvariantCulture),
                    'm' => t.Length switch { <= 2 => Pad(dt.Month, t.Length), 3 => loc.Months[dt.Month - 1][..3], 5 => loc.Months[dt.Month - 1][..1], _ => loc.Months[dt.Month - 1] },
                    'd' => t.Length switch { <= 2 => Pad(dt.Day, t.Length), 3 => loc.Days[(int)dt.DayOfWeek][..3], _ => loc.Days[(int)dt.DayOfWeek] },
                    'h' => Pad(ampm ? (dt.Hour + 11) % 12 + 1 : dt.Hour, t.Length),
                    _ => Pad(dt.Second, t.Length),
                },
            });
        }
        return sb.ToString();

        static string Pad(int n, int width) => n.ToString(width >= 2 ? "00" : "0", CultureInfo.InvariantCulture);
        static bool Near(List<El> els, int i, int step, char part)
        {
            for (int j = i + step; j >= 0 && j < els.Count; j += step)
                if (els[j].Kind == K.Date) return els[j].Text.TrimStart('[')[0] == part;
            return false;
        }
    }
}
