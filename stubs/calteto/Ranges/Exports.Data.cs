// A stand-in for the native calteto engine: sorting, find and replace, removing duplicates and
// splitting text into columns.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

public static unsafe partial class RangeExports
{
    /// <summary>The formatted text of a cell ("" for an empty one).</summary>
    public static string Text(Book book, Sheet sheet, int row, int col) => sheet.Find(row, col) is { } cell ? Files.CellText(book, sheet, cell) : "";

    /// <summary>
    /// Puts the lines (rows, or columns when byColumns) of r1..r2 × c1..c2 in a new order: the line at
    /// position p is the one that was at order[p] (relative). Cells move with all they hold; formulas move
    /// their relative references with them.
    /// </summary>
    public static void Rearrange(Sheet sheet, int r1, int c1, int r2, int c2, bool byColumns, IReadOnlyList<int> order)
    {
        var position = new int[order.Count];
        for (int p = 0; p < order.Count; p++) position[order[p]] = p;
        var cells = sheet.CellsIn(r1, c1, r2, c2).ToList();
        foreach (var (r, c, _) in cells) sheet.Cells.Remove(Sheet.Key(r, c));
        foreach (var (r, c, cell) in cells)
        {
            int old = byColumns ? c - c1 : r - r1, delta = position[old] - old;
            if (cell.Formula is { } f) cell.Formula = FormulaText.TranslateReferences(f, byColumns ? 0 : delta, byColumns ? delta : 0);
            sheet.Cells[byColumns ? Sheet.Key(r, c + delta) : Sheet.Key(r + delta, c)] = cell;
        }
    }

    record SortKey(int Index, bool Ascending, string[]? CustomList, bool TextAsNumber);

    /// <summary>Spreadsheet order: custom-list members by list position, numbers, text, booleans, errors; blanks last either way.</summary>
    static int Compare(Value a, Value b, SortKey key, bool caseSensitive)
    {
        if (a.Kind == Kind.Blank || b.Kind == Kind.Blank) return (a.Kind == Kind.Blank ? 1 : 0) - (b.Kind == Kind.Blank ? 1 : 0);
        (int Group, double Number, string Text) Rank(Value v)
        {
            if (v.Kind == Kind.Text && key.CustomList is { } list
                && Array.FindIndex(list, item => string.Equals(item, v.Str, StringComparison.OrdinalIgnoreCase)) is var at and >= 0)
                return (0, at, "");
            if (v.Kind == Kind.Text && key.TextAsNumber && double.TryParse(v.Str, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return (1, n, "");
            return ((int)v.Kind switch { 1 => 1, 2 => 2, 3 => 3, _ => 4 }, v.Num, v.Str ?? "");
        }
        var (x, y) = (Rank(a), Rank(b));
        int order = x.Group != y.Group ? x.Group.CompareTo(y.Group) : x.Number != y.Number ? x.Number.CompareTo(y.Number)
            : string.Compare(x.Text, y.Text, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        return key.Ascending ? order : -order;
    }

    static void Sort(Sheet sheet, int r1, int c1, int r2, int c2, List<SortKey> keys, bool caseSensitive, bool byColumns)
    {
        ValueExports.Area(r1, c1, r2, c2);
        Value At(int line, int index) => byColumns ? sheet.ValueAt(index, c1 + line) : sheet.ValueAt(r1 + line, index);
        var comparer = Comparer<int>.Create((a, b) => keys.Select(k => Compare(At(a, k.Index), At(b, k.Index), k, caseSensitive)).FirstOrDefault(o => o != 0));
        var lines = Enumerable.Range(0, byColumns ? c2 - c1 + 1 : r2 - r1 + 1);
        Rearrange(sheet, r1, c1, r2, c2, byColumns, lines.OrderBy(i => i, comparer).ToList());
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_sort")]
    public static int SortByColumns(long handle, int sheet, int r1, int c1, int r2, int c2, int* keys, nuint keysLen, byte caseSensitive) => Abi.Run(handle, sheet, (book, s) =>
    {
        Sort(s, r1, c1, r2, c2, Abi.InInts(keys, keysLen).Select(k => new SortKey(k, true, null, false)).ToList(), caseSensitive != 0, false);
        book.CellsChanged(s);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_sort_ex")]
    public static int SortEx(long handle, int sheet, int r1, int c1, int r2, int c2, byte* keysJson, nuint keysJsonLen, byte caseSensitive, byte byColumns)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var keys = (Abi.InJson(keysJson, keysJsonLen) as JsonArray ?? throw Fail.Api("sort keys must be a JSON array")).Select(k => new SortKey(
                (int?)k?["index"] ?? throw Fail.Api("a sort key has no index"), (bool?)k!["ascending"] ?? true,
                k["customList"]?.AsArray().Select(i => (string)i!).ToArray(), (bool?)k["sortTextAsNumber"] ?? false)).ToList();
            Sort(s, r1, c1, r2, c2, keys, caseSensitive != 0, byColumns != 0);
            book.CellsChanged(s);
        });

    /// <summary>Rows whose key cell has colours[0] first, then colours[1], …, the others after, each group in its old order.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_sort_range_by_color")]
    public static int SortRangeByColor(long handle, int sheet, int r1, int c1, int r2, int c2, int sortColIndex, byte* colors, nuint colorsLen, byte cellColor, byte hasHeader)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            ValueExports.Area(r1, c1, r2, c2);
            if (sortColIndex < 0 || sortColIndex > c2 - c1) throw Fail.Api($"sort column {sortColIndex} is outside the range");
            var order = Abi.InStrings(colors, colorsLen);
            int first = hasHeader != 0 ? r1 + 1 : r1;
            if (first > r2) return;
            int Rank(int line)
            {
                var token = CellFormat.ColorToken(book, s.Find(first + line, c1 + sortColIndex)?.Style ?? 0, cellColor != 0);
                var at = Array.FindIndex(order, c => CellFormat.SameColor(c, token));
                return at < 0 ? order.Length : at;
            }
            Rearrange(s, first, c1, r2, c2, false, Enumerable.Range(0, r2 - first + 1).OrderBy(Rank).ToList());
            book.CellsChanged(s);
        });

    /// <summary>The search pattern of find and replace: literal, wildcards (* ? and ~ escape) or a .NET regex.</summary>
    static Regex Pattern(string text, byte caseSensitive, byte matchEntire, byte wildcard, byte regex)
    {
        var pattern = regex != 0 ? text : wildcard != 0 ? Functions.Wildcard(text) : Regex.Escape(text);
        var body = matchEntire != 0 ? $"^(?:{pattern})$" : pattern;
        try { return new Regex(body, (caseSensitive != 0 ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Singleline | RegexOptions.CultureInvariant); }
        catch (ArgumentException e) { throw Fail.Api("bad search pattern: " + e.Message); }
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_find")]
    public static int Find(long handle, int sheet, byte* text, nuint textLen, byte caseSensitive, byte matchEntire, byte wildcard, byte regex, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (book, s) => Found(book, s, Pattern(Abi.InStr(text, textLen) ?? "", caseSensitive, matchEntire, wildcard, regex), null, result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_find_formatted")]
    public static int FindFormatted(long handle, int sheet, byte* text, nuint textLen, byte caseSensitive, byte matchEntire, byte wildcard,
        byte* formatJson, nuint formatJsonLen, CaltetoBuf* result) => Abi.Run(handle, sheet, (book, s) => Found(book, s,
            Pattern(Abi.InStr(text, textLen) ?? "", caseSensitive, matchEntire, wildcard, 0), Abi.InJson(formatJson, formatJsonLen) as JsonObject, result));

    static void Found(Book book, Sheet s, Regex pattern, JsonObject? format, CaltetoBuf* result) => Abi.OutInts(result, s.Cells
        .Where(p => CellFormat.Matches(book, p.Value.Style, format) && pattern.IsMatch(Files.CellText(book, s, p.Value)))
        .SelectMany(p => { var (r, c) = Sheet.Unkey(p.Key); return new[] { r, c }; }).ToArray());

    /// <summary>Replaces every match inside text cells (not formulas); answers the number of matches replaced.</summary>
    static int Replace(Book book, Sheet sheet, Regex pattern, string replacement, bool regex, JsonObject? format)
    {
        if (!regex) replacement = replacement.Replace("$", "$$");
        int count = 0;
        foreach (var (key, cell) in sheet.Cells.ToList())
        {
            if (cell.Formula is not null || cell.Value.Kind != Kind.Text || !CellFormat.Matches(book, cell.Style, format)) continue;
            var n = pattern.Matches(cell.Value.Str!).Count;
            if (n == 0) continue;
            count += n;
            var (r, c) = Sheet.Unkey(key);
            sheet.SetValue(r, c, Value.Of(pattern.Replace(cell.Value.Str!, replacement)));
        }
        book.CellsChanged(sheet);
        return count;
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_replace_all")]
    public static int ReplaceAll(long handle, int sheet, byte* find, nuint findLen, byte* replace, nuint replaceLen,
        byte caseSensitive, byte matchEntire, byte wildcard, byte regex, int* result) => Abi.Run(handle, sheet, (book, s) =>
            *result = Replace(book, s, Pattern(Abi.InStr(find, findLen) ?? "", caseSensitive, matchEntire, wildcard, regex), Abi.InStr(replace, replaceLen) ?? "", regex != 0, null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_replace_all_formatted")]
    public static int ReplaceAllFormatted(long handle, int sheet, byte* find, nuint findLen, byte* replace, nuint replaceLen,
        byte caseSensitive, byte matchEntire, byte wildcard, byte* formatJson, nuint formatJsonLen, int* result) => Abi.Run(handle, sheet, (book, s) =>
            *result = Replace(book, s, Pattern(Abi.InStr(find, findLen) ?? "", caseSensitive, matchEntire, wildcard, 0), Abi.InStr(replace, replaceLen) ?? "", false,
                Abi.InJson(formatJson, formatJsonLen) as JsonObject));

    /// <summary>A comparable key of a value: text ignoring case, numbers, booleans and errors by kind.</summary>
    public static string KeyOf(Value v) => $"{(int)v.Kind}:{(v.Kind == Kind.Text ? v.Str!.ToUpperInvariant() : v.Num.ToString("R", CultureInfo.InvariantCulture))}";

    /// <summary>Keeps the first row of each set of equal key values, moving the kept rows up inside the range.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_duplicates")]
    public static int RemoveDuplicates(long handle, int sheet, int r1, int c1, int r2, int c2, int* keyColumns, nuint keyColumnsLen, byte hasHeader, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            ValueExports.Area(r1, c1, r2, c2);
            var keys = Abi.InInts(keyColumns, keyColumnsLen);
            if (keys.Length == 0 || keys.Any(k => k < c1 || k > c2)) throw Fail.Api("key columns must be columns of the range");
            int first = hasHeader != 0 ? r1 + 1 : r1;
            var seen = new HashSet<string>();
            var lines = Enumerable.Range(0, Math.Max(0, r2 - first + 1)).ToList();
            var kept = lines.Where(i => seen.Add(string.Join("\u0001", keys.Select(k => KeyOf(s.ValueAt(first + i, k)))))).ToList();
            *result = lines.Count - kept.Count;
            if (*result == 0) return;
            Rearrange(s, first, c1, r2, c2, false, kept.Concat(lines.Except(kept)).ToList());
            foreach (var (r, c, _) in s.CellsIn(r2 - *result + 1, c1, r2, c2).ToList()) s.Cells.Remove(Sheet.Key(r, c));
            book.CellsChanged(s);
        });

    /// <summary>Splits the text of column col, rows r1..r2, at any of the delimiters into columns from the destination;
    /// pieces that read as numbers become numbers. Answers the most pieces a row gave.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_text_to_columns")]
    public static int TextToColumns(long handle, int sheet, int r1, int col, int r2, int destRow, int destCol, byte* delimiters, nuint delimitersLen, byte consecutiveAsOne, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            ValueExports.Area(r1, col, r2, col);
            var separators = (Abi.InStr(delimiters, delimitersLen) ?? "").ToCharArray();
            var rows = Enumerable.Range(r1, r2 - r1 + 1).Select(r => s.ValueAt(r, col)).Select(v => v.Kind == Kind.Blank ? Array.Empty<string>() : separators.Length == 0 ? new[] { v.Display }
                : v.Display.Split(separators, consecutiveAsOne != 0 ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None)).ToList();
            *result = rows.Select(p => p.Length).DefaultIfEmpty(0).Max();
            ValueExports.Area(destRow, destCol, destRow + r2 - r1, destCol + Math.Max(*result, 1) - 1);
            for (int i = 0; i < rows.Count; i++)
                for (int k = 0; k < rows[i].Length; k++)
                    s.SetValue(destRow + i, destCol + k, rows[i][k] == "" ? Value.Blank
                        : double.TryParse(rows[i][k], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? Value.Of(n) : Value.Of(rows[i][k]));
            book.CellsChanged(s);
        });
}
