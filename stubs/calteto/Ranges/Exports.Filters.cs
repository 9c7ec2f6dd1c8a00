// A stand-in for the native calteto engine: AutoFilter and Advanced Filter (hiding rows), subtotals
// and consolidation.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

public static unsafe class FilterExports
{
    static int Column(long handle, int sheet, int colIndex, Func<JsonObject> criteria)
        => Abi.Run(handle, sheet, (_, s) => s.FilterColumns[LayoutExports.Check(false, colIndex)] = criteria());

    [UnmanagedCallersOnly(EntryPoint = "calteto_auto_filter_range")]
    public static int AutoFilterRange(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.FilterRange is { } f) Abi.OutInts(result, [f.R1, f.C1, f.R2, f.C2]);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_auto_filter")]
    public static int SetAutoFilter(long handle, int sheet, int r1, int c1, int r2, int c2) => Abi.Run(handle, sheet, (_, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        s.FilterRange = new Area(r1, c1, r2, c2);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_has_auto_filter")]
    public static int HasAutoFilter(long handle, int sheet, byte* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.FilterRange is not null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_auto_filter")]
    public static int ClearAutoFilter(long handle, int sheet) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.FilterRange is { } f)
            for (int r = f.R1 + 1; r <= f.R2; r++) s.SetLine(true, r, l => l.Hidden = false);
        s.FilterRange = null;
        s.FilterColumns.Clear();
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_column_filter")]
    public static int ClearColumnFilter(long handle, int sheet, int colIndex) => Abi.Run(handle, sheet, (_, s) => s.FilterColumns.Remove(colIndex));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_column_filter_values")]
    public static int SetColumnFilterValues(long handle, int sheet, int colIndex, byte* values, nuint valuesLen) => Column(handle, sheet, colIndex, () =>
        new JsonObject { ["values"] = new JsonArray(Abi.InStrings(values, valuesLen).Select(v => (JsonNode?)(v ?? "")).ToArray()) });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_column_custom_filter")]
    public static int SetColumnCustomFilter(long handle, int sheet, int colIndex, int op1, byte* val1, nuint val1Len, int op2, byte* val2, nuint val2Len, byte andJoin)
        => Column(handle, sheet, colIndex, () =>
        {
            if (op1 is < 0 or > 5 || op2 is < -1 or > 5) throw Fail.Api($"unknown filter operator {op1}/{op2}");
            return new JsonObject { ["op1"] = op1, ["val1"] = Abi.InStr(val1, val1Len) ?? "", ["op2"] = op2, ["val2"] = Abi.InStr(val2, val2Len), ["and"] = andJoin != 0 };
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_column_color_filter")]
    public static int SetColumnColorFilter(long handle, int sheet, int colIndex, byte cellColor, byte* hex, nuint hexLen) => Column(handle, sheet, colIndex, () =>
        new JsonObject { ["cellColor"] = cellColor != 0, ["color"] = Abi.InStr(hex, hexLen) });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_column_top10_filter")]
    public static int SetColumnTop10Filter(long handle, int sheet, int colIndex, byte percent, double value, byte bottom) => Column(handle, sheet, colIndex, () =>
        value > 0 ? new JsonObject { ["top"] = value, ["percent"] = percent != 0, ["bottom"] = bottom != 0 } : throw Fail.Api($"top/bottom count {value} is not positive"));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_column_dynamic_filter")]
    public static int SetColumnDynamicFilter(long handle, int sheet, int colIndex, byte* type, nuint typeLen) => Column(handle, sheet, colIndex, () =>
    {
        var token = Abi.InStr(type, typeLen) ?? "";
        Window(token, DateTime.Today);
        return new JsonObject { ["dynamic"] = token };
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_column_date_filter")]
    public static int SetColumnDateFilter(long handle, int sheet, int colIndex, byte blank, byte* itemsJson, nuint itemsJsonLen) => Column(handle, sheet, colIndex, () =>
        new JsonObject { ["dates"] = Abi.InJson(itemsJson, itemsJsonLen) as JsonArray ?? throw Fail.Api("date filter items must be a JSON array"), ["blank"] = blank != 0 });

    /// <summary>The days a dynamic date filter keeps, [start, end); null for the average filters; status 3 for an unknown token.</summary>
    static (DateTime, DateTime)? Window(string token, DateTime today)
    {
        if (token is "aboveAverage" or "belowAverage") return null;
        var month = new DateTime(today.Year, today.Month, 1);
        var quarter = month.AddMonths(-(today.Month - 1) % 3);
        var week = today.AddDays(-(int)today.DayOfWeek);
        var year = new DateTime(today.Year, 1, 1);
        int step = token.StartsWith("last") ? -1 : token.StartsWith("next") ? 1 : 0;
        return token switch
        {
            "today" or "yesterday" or "tomorrow" => (today.AddDays(token == "today" ? 0 : token == "yesterday" ? -1 : 1), today.AddDays(token == "today" ? 1 : token == "yesterday" ? 0 : 2)),
            "yearToDate" => (year, today.AddDays(1)),
            _ when token.EndsWith("Week") => (week.AddDays(7 * step), week.AddDays(7 * step + 7)),
            _ when token.EndsWith("Month") => (month.AddMonths(step), month.AddMonths(step + 1)),
            _ when token.EndsWith("Quarter") => (quarter.AddMonths(3 * step), quarter.AddMonths(3 * step + 3)),
            _ when token.EndsWith("Year") => (year.AddYears(step), year.AddYears(step + 1)),
            _ => throw Fail.Api($"unknown dynamic filter '{token}'"),
        };
    }

    /// <summary>Compares a cell with a criterion text: op 0 =, 1 ≠, 2 &gt;, 3 ≥, 4 &lt;, 5 ≤; numbers numerically, text ignoring case with wildcards for = and ≠.</summary>
    static bool Compare(Value value, string text, int op, string criterion)
    {
        int order;
        if (value.Kind == Kind.Number && double.TryParse(criterion, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) order = value.Num.CompareTo(number);
        else if (op <= 1 && criterion.IndexOfAny(['*', '?']) >= 0)
            order = Regex.IsMatch(text, "^" + Functions.Wildcard(criterion) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline) ? 0 : 1;
        else order = string.Compare(text, criterion, StringComparison.OrdinalIgnoreCase);
        return op switch { 0 => order == 0, 1 => order != 0, 2 => order > 0, 3 => order >= 0, 4 => order < 0, _ => order <= 0 };
    }

    /// <summary>Which data rows a column's criteria keep.</summary>
    internal static Func<int, bool> Keeps(Book book, Sheet sheet, Area range, int column, JsonObject criteria)
    {
        Value ValueAt(int row) => sheet.ValueAt(row, column);
        string TextAt(int row) => RangeExports.Text(book, sheet, row, column);
        var numbers = Enumerable.Range(range.R1 + 1, Math.Max(0, range.R2 - range.R1)).Select(ValueAt).Where(v => v.Kind == Kind.Number).Select(v => v.Num).ToList();
        DateTime? Date(int row) => ValueAt(row) is { Kind: Kind.Number } v ? DateSerial.FromSerial(v.Num, book.Date1904) : null;
        if (criteria["values"] is JsonArray values)
        {
            var wanted = values.Select(v => (string)v!).ToList();
            return row => wanted.Any(w => Compare(Value.Of(TextAt(row)), TextAt(row), 0, w));
        }
        if (criteria["op1"] is { } op1)
        {
            bool One(int row, int op, string? text) => Compare(ValueAt(row), TextAt(row), op, text ?? "");
            var (op2, and) = ((int)criteria["op2"]!, (bool)criteria["and"]!);
            return row => op2 < 0 ? One(row, (int)op1, (string?)criteria["val1"])
                : and ? One(row, (int)op1, (string?)criteria["val1"]) && One(row, op2, (string?)criteria["val2"])
                : One(row, (int)op1, (string?)criteria["val1"]) || One(row, op2, (string?)criteria["val2"]);
        }
        if (criteria["cellColor"] is { } cellColor)
            return row => CellFormat.SameColor(CellFormat.ColorToken(book, sheet.Find(row, column)?.Style ?? 0, (bool)cellColor), (string?)criteria["color"]);
        if (criteria["top"] is { } top)
        {
            bool bottom = (bool)criteria["bottom"]!;
            var count = (bool)criteria["percent"]! ? (int)Math.Ceiling(numbers.Count * (double)top / 100) : (int)(double)top;
            var ranked = bottom ? numbers.Order().ToList() : numbers.OrderDescending().ToList();
            var threshold = ranked.Count == 0 ? 0 : ranked[Math.Clamp(count, 1, ranked.Count) - 1];
            return row => ValueAt(row) is { Kind: Kind.Number } v && (bottom ? v.Num <= threshold : v.Num >= threshold);
        }
        if (criteria["dynamic"] is { } dynamic)
        {
            var average = numbers.Count == 0 ? 0 : numbers.Average();
            var window = Window((string)dynamic!, DateTime.Today);
            if (window is not { } days)
                return row => ValueAt(row) is { Kind: Kind.Number } v && ((string)dynamic! == "aboveAverage" ? v.Num > average : v.Num < average);
            return row => Date(row) is { } d && d >= days.Item1 && d < days.Item2;
        }
        var items = criteria["dates"]!.AsArray();
        bool blank = (bool)criteria["blank"]!;
        return row => ValueAt(row).Kind == Kind.Blank ? blank : Date(row) is { } d && items.Any(i =>
            (int)i!["year"]! == d.Year && (i["month"] is null || (int)i["month"]! == d.Month) && (i["day"] is null || (int)i["day"]! == d.Day)
            && (i["hour"] is null || (int)i["hour"]! == d.Hour) && (i["minute"] is null || (int)i["minute"]! == d.Minute) && (i["second"] is null || (int)i["second"]! == d.Second));
    }

    /// <summary>Shows the rows of a list a predicate keeps and hides the others; answers how many it hid.</summary>
    internal static int Show(Sheet sheet, int first, int last, Func<int, bool> keep)
    {
        int hidden = 0;
        for (int r = first; r <= last; r++)
        {
            bool show = keep(r);
            sheet.SetLine(true, r, l => l.Hidden = !show);
            hidden += show ? 0 : 1;
        }
        return hidden;
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_apply_auto_filter")]
    public static int ApplyAutoFilter(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (book, s) =>
    {
        *result = 0;
        if (s.FilterRange is not { } f) return;
        var keeps = s.FilterColumns.Select(p => Keeps(book, s, f, f.C1 + p.Key, p.Value)).ToList();
        *result = Show(s, f.R1 + 1, f.R2, r => keeps.All(k => k(r)));
    });

    /// <summary>The list rows (below its header) that the criteria range keeps: a row of criteria joins its cells with AND,
    /// rows join with OR; a criterion is "&gt;5", "&lt;&gt;x", "=x" or a plain value (text matches as a prefix). uniqueOnly drops repeats.</summary>
    static List<int> Matching(Book book, Sheet s, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, bool uniqueOnly)
    {
        ValueExports.Area(lr1, lc1, lr2, lc2);
        ValueExports.Area(cr1, cc1, cr2, cc2);
        var conditions = new List<List<(int Column, int Op, string Text)>>();
        for (int r = cr1 + 1; r <= cr2; r++)
        {
            var row = new List<(int, int, string)>();
            for (int c = cc1; c <= cc2; c++)
            {
                var criterion = s.ValueAt(r, c);
                if (criterion.Kind == Kind.Blank) continue;
                var label = RangeExports.Text(book, s, cr1, c);
                var column = Enumerable.Range(lc1, lc2 - lc1 + 1).FirstOrDefault(lc => string.Equals(RangeExports.Text(book, s, lr1, lc), label, StringComparison.OrdinalIgnoreCase), -1);
                if (column < 0) throw Fail.Api($"criteria label '{label}' is not a heading of the list");
                var text = criterion.Display;
                var op = Array.FindIndex(new[] { "<>", ">=", "<=", ">", "<", "=" }, p => text.StartsWith(p, StringComparison.Ordinal));
                if (op < 0) row.Add((column, 0, criterion.Kind == Kind.Text ? text + "*" : text));
                else row.Add((column, new[] { 1, 3, 5, 2, 4, 0 }[op], text[(op < 3 ? 2 : 1)..]));
            }
            conditions.Add(row);
        }
        var seen = new HashSet<string>();
        return Enumerable.Range(lr1 + 1, lr2 - lr1).Where(r =>
            (conditions.Count == 0 || conditions.Any(row => row.All(k => Compare(s.ValueAt(r, k.Column), RangeExports.Text(book, s, r, k.Column), k.Op, k.Text))))
            && (!uniqueOnly || seen.Add(string.Join("\u0001", Enumerable.Range(lc1, lc2 - lc1 + 1).Select(c => RangeExports.KeyOf(s.ValueAt(r, c))))))).ToList();
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_apply_advanced_filter")]
    public static int ApplyAdvancedFilter(long handle, int sheet, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, byte uniqueOnly, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var rows = Matching(book, s, lr1, lc1, lr2, lc2, cr1, cc1, cr2, cc2, uniqueOnly != 0).ToHashSet();
            Show(s, lr1 + 1, lr2, rows.Contains);
            *result = rows.Count;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_advanced_filter_copy_to")]
    public static int AdvancedFilterCopyTo(long handle, int sheet, int lr1, int lc1, int lr2, int lc2, int cr1, int cc1, int cr2, int cc2, int destRow, int destCol, byte uniqueOnly, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var rows = Matching(book, s, lr1, lc1, lr2, lc2, cr1, cc1, cr2, cc2, uniqueOnly != 0).Prepend(lr1).ToList();
            ValueExports.Area(destRow, destCol, destRow + rows.Count - 1, destCol + lc2 - lc1);
            var copies = rows.Select((r, i) => Enumerable.Range(lc1, lc2 - lc1 + 1)
                .Select(c => s.Find(r, c) is { } cell ? RangeExports.Copy(cell, destRow + i - r, destCol - lc1) : null).ToList()).ToList();
            for (int i = 0; i < copies.Count; i++)
                for (int k = 0; k < copies[i].Count; k++) RangeExports.Paste(s, destRow + i, destCol + k, copies[i][k], "all");
            *result = rows.Count - 1;
            book.CellsChanged(s);
        });

    /// <summary>
    /// Inserts a row after each run of equal values in the group column, with "&lt;value&gt; Total" and a SUBTOTAL formula of
    /// the run under each total column, then a "Grand Total" row over all runs; answers the rows inserted.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_apply_subtotals")]
    public static int ApplySubtotals(long handle, int sheet, int firstRow, int lastRow, int groupCol, int funcCode, int* subtotalCols, nuint subtotalColsLen, byte hasHeaders, int* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var columns = Abi.InInts(subtotalCols, subtotalColsLen);
            if (funcCode is < 1 or > 11) throw Fail.Api($"unknown subtotal function {funcCode}");
            ValueExports.Area(firstRow, groupCol, lastRow, groupCol);
            foreach (var c in columns) LayoutExports.Check(false, c);
            var runs = new List<(int First, int Last, string Label)>();
            for (int r = hasHeaders != 0 ? firstRow + 1 : firstRow; r <= lastRow; r++)
            {
                var label = RangeExports.Text(book, s, r, groupCol);
                if (runs.Count > 0 && string.Equals(runs[^1].Label, label, StringComparison.OrdinalIgnoreCase)) runs[^1] = runs[^1] with { Last = r };
                else runs.Add((r, r, label));
            }
            *result = runs.Count == 0 ? 0 : runs.Count + 1;
            if (runs.Count == 0) return;
            book.MoveCells(s, new Move(true, lastRow + 1, 1));
            for (int i = runs.Count - 1; i >= 0; i--) book.MoveCells(s, new Move(true, runs[i].Last + 1, 1));
            void Total(int row, string label, IEnumerable<(int First, int Last)> parts)
            {
                s.SetValue(row, groupCol, Value.Of(label));
                foreach (var c in columns)
                    s.Touch(row, c).Formula = $"SUBTOTAL({funcCode},{string.Join(",", parts.Select(p => $"{Ref.Column(c)}{p.First + 1}:{Ref.Column(c)}{p.Last + 1}"))})";
            }
            var moved = runs.Select((run, i) => (First: run.First + i, Last: run.Last + i)).ToList();
            for (int i = 0; i < runs.Count; i++) Total(moved[i].Last + 1, runs[i].Label + " Total", [moved[i]]);
            Total(lastRow + runs.Count + 1, "Grand Total", moved);
            book.CellsChanged(s);
        });

    /// <summary>The AggregateFunction token of each ConsolidateFunction code (0 Sum … 10 VarP).</summary>
    static readonly string[] ConsolidateTokens = ["sum", "count", "average", "max", "min", "product", "countNums", "stdDev", "stdDevp", "var", "varp"];

    /// <summary>
    /// Aggregates the sources into the destination, by position or by the labels of their top row and/or left
    /// column (written to the destination too); answers [r1, c1, r2, c2] of the block written.
    /// </summary>
    static void Consolidate(Book book, int destSheet, int destRow, int destCol, int[] sources, int funcCode, bool topRow, bool leftColumn, CaltetoBuf* result)
    {
        var target = book.SheetAt(destSheet);
        if (sources.Length == 0 || sources.Length % 5 != 0) throw Fail.Api($"{sources.Length} ints do not describe sources of five each");
        if (funcCode is < 0 or > 10) throw Fail.Api($"unknown consolidate function {funcCode}");
        var rowKeys = new List<string>();
        var colKeys = new List<string>();
        var cells = new Dictionary<(string, string), List<Value>>();
        for (int i = 0; i < sources.Length; i += 5)
        {
            var s = book.SheetAt(sources[i]);
            var (r1, c1, r2, c2) = (sources[i + 1], sources[i + 2], sources[i + 3], sources[i + 4]);
            ValueExports.Area(r1, c1, r2, c2);
            for (int r = topRow ? r1 + 1 : r1; r <= r2; r++)
                for (int c = leftColumn ? c1 + 1 : c1; c <= c2; c++)
                {
                    var (rk, ck) = (leftColumn ? RangeExports.Text(book, s, r, c1) : $"{r - r1}", topRow ? RangeExports.Text(book, s, r1, c) : $"{c - c1}");
                    if (!rowKeys.Contains(rk)) rowKeys.Add(rk);
                    if (!colKeys.Contains(ck)) colKeys.Add(ck);
                    var v = s.ValueAt(r, c);
                    if (!cells.TryGetValue((rk, ck), out var list)) cells[(rk, ck)] = list = [];
                    if (v.Kind != Kind.Blank) list.Add(v);
                }
        }
        int top = topRow ? 1 : 0, left = leftColumn ? 1 : 0;
        int lastRow = destRow + top + rowKeys.Count - 1, lastCol = destCol + left + colKeys.Count - 1;
        ValueExports.Area(destRow, destCol, Math.Max(destRow, lastRow), Math.Max(destCol, lastCol));
        for (int i = 0; i < rowKeys.Count; i++)
        {
            if (leftColumn) target.SetValue(destRow + top + i, destCol, Value.Of(rowKeys[i]));
            for (int k = 0; k < colKeys.Count; k++)
                target.SetValue(destRow + top + i, destCol + left + k, cells.GetValueOrDefault((rowKeys[i], colKeys[k])) is { Count: > 0 } values
                    ? PivotComputation.Aggregate(ConsolidateTokens[funcCode], values) : Value.Blank);
        }
        if (topRow)
            for (int k = 0; k < colKeys.Count; k++) target.SetValue(destRow, destCol + left + k, Value.Of(colKeys[k]));
        book.CellsChanged(target);
        Abi.OutInts(result, [destRow, destCol, lastRow, lastCol]);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_consolidate_ranges")]
    public static int ConsolidateRanges(long handle, int destSheet, int destRow, int destCol, int* sources, nuint sourcesLen, int funcCode, CaltetoBuf* result)
        => Abi.Run(handle, book => Consolidate(book, destSheet, destRow, destCol, Abi.InInts(sources, sourcesLen), funcCode, false, false, result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_consolidate_ranges_by_labels")]
    public static int ConsolidateRangesByLabels(long handle, int destSheet, int destRow, int destCol, int* sources, nuint sourcesLen, int funcCode, byte topRow, byte leftColumn, CaltetoBuf* result)
        => Abi.Run(handle, book => Consolidate(book, destSheet, destRow, destCol, Abi.InInts(sources, sourcesLen), funcCode, topRow != 0, leftColumn != 0, result));
}
