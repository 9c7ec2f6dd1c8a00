// A stand-in for the native calteto engine: splits formula text into tokens that keep their source text.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Calteto.Engine.Formulas;

/// <summary>Raised for formula text that does not parse (status 2).</summary>
public sealed class FormulaSyntaxException(string message) : Exception(message);

public enum TokenKind { Number, String, Bool, Error, Reference, Name, Function, Operator, Open, Close, Separator, RowSeparator, OpenBrace, CloseBrace, Space }

public enum RefShape { Cell, Area, Columns, Rows }

/// <summary>A parsed reference: positions are 0-based and absolute; the flags say which parts are written with '$'.</summary>
public sealed class Reference
{
    public const int MaxRow = 1048575, MaxCol = 16383;
    public string? Sheet;
    public RefShape Shape;
    public int Row1, Col1, Row2, Col2;
    public bool AbsRow1, AbsCol1, AbsRow2, AbsCol2;
    /// <summary>The reference points at something deleted; it renders as #REF!.</summary>
    public bool Deleted;

    /// <summary>The covered rectangle; whole rows or columns span the grid.</summary>
    public (int R1, int C1, int R2, int C2) Bounds => Shape switch
    {
        RefShape.Columns => (0, Math.Min(Col1, Col2), MaxRow, Math.Max(Col1, Col2)),
        RefShape.Rows => (Math.Min(Row1, Row2), 0, Math.Max(Row1, Row2), MaxCol),
        _ => (Math.Min(Row1, Row2), Math.Min(Col1, Col2), Math.Max(Row1, Row2), Math.Max(Col1, Col2)),
    };

    public string ToA1()
    {
        if (Deleted) return "#REF!";
        string body = Shape switch
        {
            RefShape.Cell => Cell(Row1, Col1, AbsRow1, AbsCol1),
            RefShape.Area => Cell(Row1, Col1, AbsRow1, AbsCol1) + ":" + Cell(Row2, Col2, AbsRow2, AbsCol2),
            RefShape.Columns => Col(Col1, AbsCol1) + ":" + Col(Col2, AbsCol2),
            _ => Row(Row1, AbsRow1) + ":" + Row(Row2, AbsRow2),
        };
        return SheetPrefix(Sheet) + body;

        static string Col(int c, bool abs) => (abs ? "$" : "") + Ref.Column(c);
        static string Row(int r, bool abs) => (abs ? "$" : "") + (r + 1).ToString(CultureInfo.InvariantCulture);
        static string Cell(int r, int c, bool ar, bool ac) => Col(c, ac) + Row(r, ar);
    }

    public string ToR1C1(int anchorRow, int anchorCol)
    {
        if (Deleted) return "#REF!";
        string body = Shape switch
        {
            RefShape.Cell => R(Row1, AbsRow1) + C(Col1, AbsCol1),
            RefShape.Area => R(Row1, AbsRow1) + C(Col1, AbsCol1) + ":" + R(Row2, AbsRow2) + C(Col2, AbsCol2),
            RefShape.Columns => C(Col1, AbsCol1) + (Col1 == Col2 && AbsCol1 == AbsCol2 ? "" : ":" + C(Col2, AbsCol2)),
            _ => R(Row1, AbsRow1) + (Row1 == Row2 && AbsRow1 == AbsRow2 ? "" : ":" + R(Row2, AbsRow2)),
        };
        return SheetPrefix(Sheet) + body;

        string R(int r, bool abs) => "R" + Part(r, abs, anchorRow);
        string C(int c, bool abs) => "C" + Part(c, abs, anchorCol);
        static string Part(int v, bool abs, int anchor) =>
            abs ? (v + 1).ToString(CultureInfo.InvariantCulture)
            : v == anchor ? "" : "[" + (v - anchor).ToString(CultureInfo.InvariantCulture) + "]";
    }

    static readonly Regex PlainSheet = new(@"^[\p{L}_][\p{L}\p{N}_.]*$", RegexOptions.CultureInvariant);

    public static string SheetPrefix(string? sheet)
    {
        if (sheet is null) return "";
        bool plain = PlainSheet.IsMatch(sheet) && !Lexer.LooksLikeReference(sheet);
        return plain ? sheet + "!" : "'" + sheet.Replace("'", "''") + "'!";
    }
}

/// <summary>Column letters and A1 ranges (single cells and column letters: <see cref="Ref"/>).</summary>
public static class A1
{
    /// <summary>0-based column of letters, or -1 when beyond the grid.</summary>
    public static int ColumnIndex(string letters)
    {
        int c = 0;
        foreach (char ch in letters) c = c * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return c >= 1 && c <= Reference.MaxCol + 1 ? c - 1 : -1;
    }

    public static string Range(int r1, int c1, int r2, int c2) =>
        r1 == r2 && c1 == c2 ? Ref.Cell(r1, c1) : Ref.Cell(r1, c1) + ":" + Ref.Cell(r2, c2);
}

public sealed class Token
{
    public TokenKind Kind;
    public string Text = "";
    public Reference? Ref;
    /// <summary>Sheet prefix of a name token (Sheet1!Name).</summary>
    public string? Sheet;
    /// <summary>The content of a string token (quotes removed) or a name without its sheet prefix.</summary>
    public string Content = "";
}

/// <summary>How a formula is written: separators, decimal mark and reference style.</summary>
public sealed record Syntax(char List, char Decimal, char ArrayColumn, char ArrayRow, bool R1C1 = false, int AnchorRow = 0, int AnchorCol = 0)
{
    public static readonly Syntax Canonical = new(',', '.', ',', ';');
    public static readonly Syntax Semicolon = new(';', ',', '.', ';');
}

public static class Lexer
{
    const RegexOptions Opt = RegexOptions.CultureInvariant;
    const string After = @"(?![\p{L}\p{N}_.(!\[\\])";
    static readonly Regex SheetRx = new(@"\G(?:'((?:[^']|'')+)'|([\p{L}_][\p{L}\p{N}_.]*))!", Opt);
    static readonly Regex CellRx = new(@"\G(\$?)([A-Za-z]{1,3})(\$?)(\d{1,7})(?::(\$?)([A-Za-z]{1,3})(\$?)(\d{1,7}))?" + After, Opt);
    static readonly Regex ColsRx = new(@"\G(\$?)([A-Za-z]{1,3}):(\$?)([A-Za-z]{1,3})" + After, Opt);
    static readonly Regex RowsRx = new(@"\G(\$?)(\d{1,7}):(\$?)(\d{1,7})" + After, Opt);
    const string RPart = @"(\[-?\d+\]|\d+)?";
    static readonly Regex RcRx = new(@"\G[Rr]" + RPart + "[Cc]" + RPart + "(?::[Rr]" + RPart + "[Cc]" + RPart + ")?" + After, Opt);
    static readonly Regex RRowsRx = new(@"\G[Rr]" + RPart + "(?::[Rr]" + RPart + ")?" + After, Opt);
    static readonly Regex RColsRx = new(@"\G[Cc]" + RPart + "(?::[Cc]" + RPart + ")?" + After, Opt);
    static readonly Regex NameRx = new(@"\G[\p{L}_\\][\p{L}\p{N}_.?\\]*", Opt);
    static readonly Regex ErrorRx = new(@"\G(#NULL!|#DIV/0!|#VALUE!|#REF!|#NAME\?|#NUM!|#N/A|#GETTING_DATA|#SPILL!|#CALC!)", Opt | RegexOptions.IgnoreCase);

    public static bool LooksLikeReference(string text)
    {
        var m = CellRx.Match(text);
        if (m.Success && m.Length == text.Length && A1.ColumnIndex(m.Groups[2].Value) >= 0) return true;
        return Regex.IsMatch(text, @"^[Rr]\d*([Cc]\d*)?$|^[Cc]\d*$", Opt);
    }

    /// <summary>Splits formula text (a leading '=' is skipped) into tokens.</summary>
    public static List<Token> Tokenize(string formula, Syntax syntax)
    {
        var tokens = new List<Token>();
        string s = formula;
        int i = s.StartsWith('=') ? 1 : 0;
        int braces = 0;
        while (i < s.Length)
        {
            char ch = s[i];
            int start = i;
            Token t = new();
            if (char.IsWhiteSpace(ch))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                t.Kind = TokenKind.Space;
            }
            else if (ch == '"')
            {
                i++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw new FormulaSyntaxException("unterminated text in formula");
                    if (s[i] == '"')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                t.Kind = TokenKind.String;
                t.Content = sb.ToString();
            }
            else if (ch == '#')
            {
                var m = ErrorRx.Match(s, i);
                if (!m.Success) throw new FormulaSyntaxException($"unknown error literal at {i + 1}");
                i += m.Length;
                t.Kind = TokenKind.Error;
            }
            else if (braces > 0 && ch == syntax.ArrayColumn) { i++; t.Kind = TokenKind.Separator; }
            else if (braces > 0 && ch == syntax.ArrayRow) { i++; t.Kind = TokenKind.RowSeparator; }
            else if (braces == 0 && ch == syntax.List) { i++; t.Kind = TokenKind.Separator; }
            else if (ch == '(') { i++; t.Kind = TokenKind.Open; }
            else if (ch == ')') { i++; t.Kind = TokenKind.Close; }
            else if (ch == '{') { i++; braces++; t.Kind = TokenKind.OpenBrace; }
            else if (ch == '}') { i++; braces--; t.Kind = TokenKind.CloseBrace; }
            else if ("+-*/^&%".IndexOf(ch) >= 0 || ch == '=') { i++; t.Kind = TokenKind.Operator; }
            else if (ch == '<' || ch == '>')
            {
                i++;
                if (i < s.Length && (s[i] == '=' || (ch == '<' && s[i] == '>'))) i++;
                t.Kind = TokenKind.Operator;
            }
            else if (TryReference(s, ref i, syntax, out var reference, out var nameSheet, out var nameEnd))
            {
                t.Kind = TokenKind.Reference;
                t.Ref = reference;
            }
            else if (nameEnd > i || NameRx.Match(s, i) is { Success: true })
            {
                int from = nameSheet is null ? i : nameEnd;
                var m = NameRx.Match(s, from);
                if (!m.Success)
                {
                    if (nameSheet is not null && s.Length > from && ErrorRx.Match(s, from) is { Success: true } em)
                    {
                        i = from + em.Length; t.Kind = TokenKind.Reference; t.Ref = new Reference { Deleted = true };
                        t.Text = s[start..i]; tokens.Add(t); continue;
                    }
                    throw new FormulaSyntaxException($"a name must follow the sheet at {from + 1}");
                }
                i = from + m.Length;
                t.Sheet = nameSheet;
                t.Content = m.Value;
                if (nameSheet is null && i < s.Length && s[i] == '(') t.Kind = TokenKind.Function;
                else if (nameSheet is null && (m.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || m.Value.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
                    t.Kind = TokenKind.Bool;
                else t.Kind = TokenKind.Name;
            }
            else if (char.IsAsciiDigit(ch) || (ch == syntax.Decimal && i + 1 < s.Length && char.IsAsciiDigit(s[i + 1])))
            {
                while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                if (i < s.Length && s[i] == syntax.Decimal) { i++; while (i < s.Length && char.IsAsciiDigit(s[i])) i++; }
                if (i + 1 < s.Length && (s[i] == 'E' || s[i] == 'e') && (char.IsAsciiDigit(s[i + 1]) || ((s[i + 1] == '+' || s[i + 1] == '-') && i + 2 < s.Length && char.IsAsciiDigit(s[i + 2]))))
                {
                    i += 2;
                    while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                }
                t.Kind = TokenKind.Number;
            }
            else throw new FormulaSyntaxException($"unexpected '{ch}' at {i + 1}");
            t.Text = s[start..i];
            tokens.Add(t);
        }
        return tokens;
    }

    /// <summary>Reads [sheet!]reference at i. When only a sheet prefix matched, nameSheet/nameEnd say where a name starts.</summary>
    static bool TryReference(string s, ref int i, Syntax syntax, out Reference reference, out string? nameSheet, out int nameEnd)
    {
        reference = null!;
        nameSheet = null;
        nameEnd = i;
        int p = i;
        string? sheet = null;
        var sm = SheetRx.Match(s, p);
        if (sm.Success)
        {
            sheet = sm.Groups[1].Success ? sm.Groups[1].Value.Replace("''", "'") : sm.Groups[2].Value;
            p += sm.Length;
        }
        else if (s[p] == '\'') throw new FormulaSyntaxException($"bad sheet name at {p + 1}");
        var r = syntax.R1C1 ? ReadR1C1(s, ref p, syntax) : ReadA1(s, ref p);
        if (r is null)
        {
            if (sheet is not null) { nameSheet = sheet; nameEnd = p; }
            return false;
        }
        r.Sheet = sheet;
        reference = r;
        i = p;
        return true;
    }

    static Reference? ReadA1(string s, ref int p)
    {
        var m = CellRx.Match(s, p);
        if (m.Success)
        {
            var g = m.Groups;
            int c1 = A1.ColumnIndex(g[2].Value), r1 = RowOf(g[4].Value);
            if (c1 >= 0 && r1 >= 0)
            {
                var r = new Reference { Shape = RefShape.Cell, Row1 = r1, Col1 = c1, Row2 = r1, Col2 = c1, AbsCol1 = g[1].Length > 0, AbsRow1 = g[3].Length > 0 };
                r.AbsCol2 = r.AbsCol1; r.AbsRow2 = r.AbsRow1;
                if (g[6].Success)
                {
                    int c2 = A1.ColumnIndex(g[6].Value), r2 = RowOf(g[8].Value);
                    if (c2 < 0 || r2 < 0) return null;
                    r.Shape = RefShape.Area; r.Col2 = c2; r.Row2 = r2; r.AbsCol2 = g[5].Length > 0; r.AbsRow2 = g[7].Length > 0;
                }
                p += m.Length;
                return r;
            }
        }
        m = ColsRx.Match(s, p);
        if (m.Success)
        {
            int c1 = A1.ColumnIndex(m.Groups[2].Value), c2 = A1.ColumnIndex(m.Groups[4].Value);
            if (c1 < 0 || c2 < 0) return null;
            p += m.Length;
            return new Reference { Shape = RefShape.Columns, Col1 = c1, Col2 = c2, AbsCol1 = m.Groups[1].Length > 0, AbsCol2 = m.Groups[3].Length > 0 };
        }
        m = RowsRx.Match(s, p);
        if (m.Success)
        {
            int r1 = RowOf(m.Groups[2].Value), r2 = RowOf(m.Groups[4].Value);
            if (r1 < 0 || r2 < 0) return null;
            p += m.Length;
            return new Reference { Shape = RefShape.Rows, Row1 = r1, Row2 = r2, AbsRow1 = m.Groups[1].Length > 0, AbsRow2 = m.Groups[3].Length > 0 };
        }
        return null;
    }

    static int RowOf(string digits) => int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= Reference.MaxRow + 1 ? n - 1 : -1;

    static Reference? ReadR1C1(string s, ref int p, Syntax syntax)
    {
        var r = new Reference();
        var m = RcRx.Match(s, p);
        if (m.Success)
        {
            var g = m.Groups;
            r.Shape = g[3].Success || g[4].Success || m.Value.Contains(':') ? RefShape.Area : RefShape.Cell;
            Part(g[1], syntax.AnchorRow, Reference.MaxRow, out r.Row1, out r.AbsRow1, ref r.Deleted);
            Part(g[2], syntax.AnchorCol, Reference.MaxCol, out r.Col1, out r.AbsCol1, ref r.Deleted);
            if (r.Shape == RefShape.Area)
            {
                Part(g[3], syntax.AnchorRow, Reference.MaxRow, out r.Row2, out r.AbsRow2, ref r.Deleted);
                Part(g[4], syntax.AnchorCol, Reference.MaxCol, out r.Col2, out r.AbsCol2, ref r.Deleted);
            }
            else { r.Row2 = r.Row1; r.Col2 = r.Col1; r.AbsRow2 = r.AbsRow1; r.AbsCol2 = r.AbsCol1; }
            p += m.Length;
            return r;
        }
        foreach (var (rx, rows) in new[] { (RRowsRx, true), (RColsRx, false) })
        {
            m = rx.Match(s, p);
            if (!m.Success) continue;
            var g = m.Groups;
            int anchor = rows ? syntax.AnchorRow : syntax.AnchorCol, max = rows ? Reference.MaxRow : Reference.MaxCol;
            Part(g[1], anchor, max, out int a, out bool absA, ref r.Deleted);
            int b = a; bool absB = absA;
            if (m.Value.Contains(':')) Part(g[2], anchor, max, out b, out absB, ref r.Deleted);
            if (rows) { r.Shape = RefShape.Rows; r.Row1 = a; r.Row2 = b; r.AbsRow1 = absA; r.AbsRow2 = absB; }
            else { r.Shape = RefShape.Columns; r.Col1 = a; r.Col2 = b; r.AbsCol1 = absA; r.AbsCol2 = absB; }
            p += m.Length;
            return r;
        }
        return null;

        static void Part(Group g, int anchor, int max, out int value, out bool abs, ref bool deleted)
        {
            abs = g.Success && !g.Value.StartsWith('[');
            if (!g.Success) value = anchor;
            else if (abs) value = int.Parse(g.Value, CultureInfo.InvariantCulture) - 1;
            else value = anchor + int.Parse(g.Value[1..^1], CultureInfo.InvariantCulture);
            if (value < 0 || value > max) { deleted = true; value = 0; }
        }
    }
}
