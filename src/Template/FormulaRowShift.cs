#nullable enable
using System;
using System.Globalization;
using System.Text;

namespace Calteto.Sheets.Template;

/// <summary>
/// Shifts A1-style ROW coordinates by a signed offset while leaving
/// column letters, identifiers, string literals, quoted sheet names and
/// bracketed references untouched. Column letters are never shifted.
/// A run of letters/digits that does not form a reference (e.g. SUM, or a
/// run followed by '(' or '!') is consumed as an identifier.
/// </summary>
internal static class FormulaRowShift
{
    internal static string ShiftRows(string formula, int rowOffset)
    {
        // A zero offset or an empty formula returns the same instance unchanged.
        if (string.IsNullOrEmpty(formula) || rowOffset == 0) return formula;
        var n = formula.Length;
        var out_ = new StringBuilder(n + 8);
        var i = 0;
        while (i < n)
        {
            var c = formula[i];
            // String literals and quoted sheet names are copied verbatim. A doubled quote inside
            // is an escape, and an unterminated quote copies to the end.
            if (c == '"' || c == '\'')
            {
                var end = CloseQuote(formula, i, c);
                out_.Append(formula, i, end - i);
                i = end;
            }
            else if (c == '[')
            {
                // Nested brackets are tracked by depth. Unbalanced brackets copy everything to the
                // end untouched.
                var end = CloseBracket(formula, i);
                out_.Append(formula, i, end - i);
                i = end;
            }
            else if (c is '$' || IsAsciiLetter(c))
            {
                i = ConsumeRefOrIdent(formula, i, out_, rowOffset);
            }
            else if (IsDigit(c))
            {
                // A number is copied whole, so the exponent of 1.5E10 is not read as a reference.
                var end = i;
                while (end < n && IsIdentChar(formula[end])) end++;
                out_.Append(formula, i, end - i);
                i = end;
            }
            else
            {
                out_.Append(c);
                i++;
            }
        }

        return out_.ToString();
    }

    /// <summary>
    /// Consumes one bare A1 reference (optional $, 1-3 letters, optional $,
    /// 1-7 digits), continuing through ':' ranges, or, if not a valid
    /// reference, one identifier run. Rows marked absolute with $ are not
    /// shifted.
    /// </summary>
    private static int ConsumeRefOrIdent(
        string s, int start, StringBuilder out_, int rowOffset)
    {
        var n = s.Length;
        var i = start;
        for (;;)
        {
            var j = i;
            // A leading $ marks an absolute column. It is copied as written and never affects the
            // row decision.
            if (s[j] == '$') j++;
            var letterStart = j;
            while (j < n && IsAsciiLetter(s[j])) j++;
            var letters = j - letterStart;
            var dollarRow = false;
            var digitsStart = j;
            if (j < n && s[j] == '$')
            {
                dollarRow = true;
                digitsStart = j + 1;
            }

            var k = digitsStart;
            while (k < n && IsDigit(s[k])) k++;
            var digits = k - digitsStart;

            // Reference valid iff 1-3 letters, 1-7 digits, and the next
            // char ends the run ('(' marks a function, '!' a sheet name).
            var next = k < n ? s[k] : '\0';
            // With offset 3, "A1:$B$2+C10" becomes "A4:$B$2+C13". "Sheet1" has 5 letters and is
            // copied as an identifier, and "LOG10(" is a function.
            var isRef = letters is >= 1 and <= 3
                        && digits is >= 1 and <= 7
                        && !IsIdentChar(next) && next is not '(' and not '!';
            if (!isRef)
            {
                // A lone $ is emitted alone and the scan resumes on the next character, so the
                // text after it is still examined.
                if (s[i] == '$')
                {
                    out_.Append('$');
                    return i + 1;
                }

                var m = i;
                while (m < n && IsIdentChar(s[m])) m++;
                out_.Append(s, i, m - i);
                return m;
            }

            if (dollarRow)
                out_.Append(s, i, k - i);
            else
            {
                out_.Append(s, i, digitsStart - i);
                // Parsed as long so that 7 digits plus any int offset cannot overflow.
                var row = long.Parse(s.AsSpan(digitsStart, k - digitsStart),
                    NumberStyles.None, CultureInfo.InvariantCulture) + rowOffset;
                out_.Append(row.ToString(CultureInfo.InvariantCulture));
            }

            i = k;
            // a following :$? or :letter continues a cell RANGE
            if (i >= n || s[i] != ':' || i + 1 >= n
                       || s[i + 1] != '$' && !IsAsciiLetter(s[i + 1]))
                break;
            out_.Append(':');
            i++;
        }

        return i;
    }

    private static int CloseQuote(string s, int open, char quote)
    {
        var n = s.Length;
        var i = open + 1;
        while (i < n)
        {
            if (s[i] == quote)
            {
                if (i + 1 < n && s[i + 1] == quote)
                {
                    i += 2;
                    continue;
                }

                return i + 1;
            }

            i++;
        }

        return n;
    }

    // Structured references like Sheet[[#Data];[Col 1]] contain bare
    // letter runs that must not be treated as A1 refs.
    private static int CloseBracket(string s, int open)
    {
        var n = s.Length;
        var depth = 0;
        for (var i = open; i < n; i++)
        {
            if (s[i] == '[') depth++;
            else if (s[i] == ']')
            {
                depth--;
                if (depth == 0) return i + 1;
            }
        }

        return n;
    }

    private static bool IsAsciiLetter(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z';
    private static bool IsDigit(char c) => c is >= '0' and <= '9';

    /// <summary>
    /// Uses Unicode letters and digits plus '_' and '.'. This means "A1_x", "A1.5" and "A1é" are
    /// not references.
    /// </summary>
    private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '.';
}
