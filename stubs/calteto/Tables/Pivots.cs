// A stand-in for the native calteto engine: pivot tables. The model is the JSON pivot_info hands out (keys of
// native/part1.md §M), changed in place by the pivot exports; a refresh computes the pivot from its source range
// and writes it as values at its location.
//
// Helpers for other areas (e.g. pivot charts):
//   pivot.SourceRef              the source reference text ("A1:C9", "Sheet!A1:C9" or a table name)
//   pivot.Output                 where the last refresh wrote it, and where its item rows and value columns sit
using System.Globalization;
using System.Text.Json.Nodes;
using Calteto.Engine.Formulas;
using FValue = Calteto.Engine.Formulas.Value;

namespace Calteto.Engine;

/// <summary>
/// Where the last refresh wrote a pivot: the block's corner and size; the item rows start Top rows down (below the
/// page and header rows) after LabelColumns label cells; ItemRows and ValueColumns leave out the grand totals.
/// </summary>
public sealed class PivotArea
{
    public int Row { get; set; }
    public int Col { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public int Top { get; set; }
    public int LabelColumns { get; set; }
    public int ItemRows { get; set; }
    public int ValueColumns { get; set; }
}

public sealed class Pivot
{
    public JsonObject Model { get; set; } = new();
    /// <summary>The block the last refresh wrote; null while never refreshed.</summary>
    public PivotArea? Output { get; set; }

    public string Name => (string)Model["name"]!;
    public string SourceRef => (string)Model["sourceRef"]!;
    public JsonArray Area(string key) => Model[key]!.AsArray();
    public IEnumerable<JsonObject> Entries(string key) => Area(key).Select(e => e!.AsObject());
    public List<string> SourceFields => Area("sourceFields").Select(f => (string)f!).ToList();

    /// <summary>The canonical spelling of a source field (or, with <paramref name="calculated"/>, a calculated field), or null.</summary>
    public string? Field(string? name, bool calculated = false) =>
        SourceFields.Concat(calculated ? Entries("calculatedFields").Select(c => (string)c["name"]!) : [])
            .FirstOrDefault(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The row or column axis entry of a field, or null.</summary>
    public JsonObject? AxisEntry(string? field) => Entries("rowFields").Concat(Entries("columnFields"))
        .FirstOrDefault(e => ((string)e["name"]!).Equals(field, StringComparison.OrdinalIgnoreCase));

    public static Pivot Create(Book book, Sheet sheet, string? name, string? location, string? source)
    {
        if (string.IsNullOrEmpty(name) || book.Sheets.Any(s => s.Pivots.Any(p => p.Name == name)))
            throw Fail.Api($"invalid or duplicate pivot table name '{name}'");
        Corner(location ?? "");
        var src = Load(book, sheet, source ?? "") ?? throw Fail.Api($"the pivot source '{source}' does not resolve to a range or table");
        JsonObject Style() => new()
        {
            ["name"] = "PivotStyleLight16", ["showRowHeaders"] = true, ["showColHeaders"] = true,
            ["showRowStripes"] = false, ["showColStripes"] = false, ["showLastColumn"] = true,
        };
        return new Pivot
        {
            Model = new JsonObject
            {
                ["name"] = name, ["location"] = location, ["sourceRef"] = source,
                ["sourceFields"] = new JsonArray(src.Fields.Select(f => (JsonNode)f).ToArray()),
                ["layout"] = "compact", ["grandTotalRow"] = true, ["grandTotalColumn"] = true, ["style"] = Style(),
                ["rowFields"] = new JsonArray(), ["columnFields"] = new JsonArray(), ["filterFields"] = new JsonArray(),
                ["dataFields"] = new JsonArray(), ["calculatedFields"] = new JsonArray(), ["calculatedItems"] = new JsonArray(),
                ["itemFilters"] = new JsonObject(),
            },
        };
    }

    /// <summary>The top-left cell of a location ("F1", "F1:I6", optionally sheet-qualified); status 3 when it is no cell.</summary>
    static (int Row, int Col) Corner(string location) => Ref.ParseCell(location[(location.LastIndexOf('!') + 1)..].Split(':')[0]);

    /// <summary>A source's field names and records (non-blank rows below the header).</summary>
    public sealed record Source(List<string> Fields, List<Value[]> Records);

    /// <summary>Reads a source: "A1:C9", "Sheet!A1:C9", "'My sheet'!A1:C9" or a table name; null when it does not resolve.</summary>
    public static Source? Load(Book book, Sheet home, string text)
    {
        Sheet sheet = home;
        int r1, c1, r2, c2;
        List<string>? fields = null;
        if (ListObject.Find(book, text) is { } found)
        {
            var table = found.Table;
            (sheet, c1, c2) = (found.Sheet, table.C1, table.C2);
            (r1, r2) = (table.DataRows.First - 1, table.DataRows.Last);
            fields = table.Columns.Select(c => c.Name).ToList();
        }
        else
        {
            var bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                var at = book.IndexOf(text[..bang].Trim('\'').Replace("''", "'"));
                if (at < 0) return null;
                sheet = book.Sheets[at];
            }
            var corners = text[(bang + 1)..].Split(':');
            try
            {
                (r1, c1) = Ref.ParseCell(corners[0]);
                (r2, c2) = corners.Length == 2 ? Ref.ParseCell(corners[1]) : (-1, -1);
            }
            catch (Fail) { return null; }
            if (corners.Length != 2 || r2 < r1 || c2 < c1) return null;
        }
        fields ??= Enumerable.Range(c1, c2 - c1 + 1)
            .Select(c => sheet.ValueAt(r1, c).Display is { Length: > 0 } h ? h : "Column" + (c - c1 + 1)).ToList();
        var rows = new SortedDictionary<int, Value[]>();
        foreach (var (r, c, cell) in sheet.CellsIn(r1 + 1, c1, r2, c2))
            if (cell.Value.Kind != Kind.Blank)
            {
                if (!rows.TryGetValue(r, out var record)) rows[r] = record = new Value[c2 - c1 + 1];
                record[c - c1] = cell.Value;
            }
        return new Source(fields, rows.Values.ToList());
    }

    /// <summary>
    /// Computes the pivot from its source and writes it at its location (the previous block is cleared first);
    /// the sheet's pivot charts on it follow the new block.
    /// Returns the number of item rows, or -1 when the source does not resolve.
    /// </summary>
    public int Refresh(Book book, Sheet sheet)
    {
        if (Load(book, sheet, SourceRef) is not { } source) return -1;
        Model["sourceFields"] = new JsonArray(source.Fields.Select(f => (JsonNode)f).ToArray());
        var computed = new PivotComputation(book, book.Sheets.IndexOf(sheet), this, source);
        var (grid, area) = computed.Grid();
        if (Output is { } old)
            for (var r = old.Row; r < old.Row + old.Rows; r++)
                for (var c = old.Col; c < old.Col + old.Cols; c++) sheet.SetValue(r, c, Value.Blank);
        (area.Row, area.Col) = Corner((string)Model["location"]!);
        for (var r = 0; r < area.Rows; r++)
            for (var c = 0; c < area.Cols; c++)
                if (grid[r][c].Kind != Kind.Blank) sheet.SetValue(area.Row + r, area.Col + c, grid[r][c]);
        Output = area;
        ChartDocs.FollowPivot(sheet, this);
        Model["refreshedBy"] = "Calteto";
        book.CellsChanged(sheet);
        return computed.ItemRows;
    }
}

public sealed partial class Sheet
{
    public List<Pivot> Pivots { get; set; } = [];
}

/// <summary>One refresh: the filtered records, the row and column item lines, the aggregates and the output grid.</summary>
sealed class PivotComputation
{
    /// <summary>A field's item: its label (identity), the value written for it, and its sort key (null: sorts as text after numbers).</summary>
    readonly record struct Item(string Label, Value Cell, double[]? Order);

    sealed record Record(Value[] Values, Item[] Items);

    /// <summary>A row or column of the output: its label cells, the items it stands for, whether it shows values.</summary>
    sealed record Line(Value[] Labels, List<(int Field, string Label)> Key, bool Values);

    readonly Book _book;
    readonly int _sheet;
    readonly Pivot _pivot;
    readonly List<string> _fields;
    readonly List<JsonObject> _rows, _cols, _pages, _data;
    readonly List<Record> _records;
    readonly List<Line> _rowLines = [], _colLines = [];
    int _depth;

    public int ItemRows { get; private set; }

    public PivotComputation(Book book, int sheet, Pivot pivot, Pivot.Source source)
    {
        (_book, _sheet, _pivot, _fields) = (book, sheet, pivot, source.Fields);
        List<JsonObject> Known(string key) => pivot.Entries(key).Where(e => Index((string?)e["name"]) >= 0).ToList();
        (_rows, _cols, _pages) = (Known("rowFields"), Known("columnFields"), Known("filterFields"));
        _data = pivot.Entries("dataFields").ToList();
        var groups = _rows.Concat(_cols).Where(e => e["group"] is JsonObject).ToDictionary(e => Index((string)e["name"]!), e => e["group"]!.AsObject());
        IEnumerable<Record> records = source.Records.Select(v => new Record(v,
            v.Select((x, f) => groups.TryGetValue(f, out var g) && x.Kind == Kind.Number ? Grouped(x.Num, g) : Plain(x)).ToArray()));
        foreach (var page in _pages)
            if ((string?)page["selected"] is { } selected)
            {
                var f = Index((string)page["name"]!);
                records = records.Where(r => r.Items[f].Label == selected);
            }
        foreach (var (field, visible) in pivot.Model["itemFilters"]!.AsObject().Concat(SlicerExports.Selections(book, pivot)))
            if (Index(field) is var f and >= 0)
            {
                var set = visible!.AsArray().Select(v => (string)v!).ToHashSet();
                records = records.Where(r => set.Contains(r.Items[f].Label));
            }
        foreach (var timeline in SlicerExports.TimelinesOver(book, pivot.Name))
            if (Index(timeline.DateField) is var f and >= 0) records = records.Where(r => timeline.Covers(r.Values[f]));
        _records = records.ToList();
        foreach (var axis in new[] { _rows, _cols })
            for (var level = 0; level < axis.Count; level++) _records = FilterLevel(_records, axis, level);
    }

    int Index(string? field) => _fields.FindIndex(f => f.Equals(field, StringComparison.OrdinalIgnoreCase));

    static string Text(double x) => x.ToString("R", CultureInfo.InvariantCulture);

    static Item Plain(Value v) => v.Kind switch
    {
        Kind.Blank => new("(blank)", Value.Of("(blank)"), null),
        Kind.Number => new(v.Display, v, [v.Num]),
        _ => new(v.Display, v, null),
    };

    Item Grouped(double x, JsonObject g)
    {
        Item Label(string label, params double[] order) => new(label, Value.Of(label), order);
        if ((string?)g["kind"] != "date")
        {
            double start = (double)g["start"]!, end = (double)g["end"]!, step = (double)g["interval"]!;
            if (x < start) return Label("<" + Text(start), double.NegativeInfinity);
            if (x > end) return Label(">" + Text(end), double.PositiveInfinity);
            var low = start + Math.Floor((x - start) / step) * step;
            var whole = start == Math.Floor(start) && step == Math.Floor(step);
            return Label(Text(low) + "-" + Text(low + step - (whole ? 1 : 0)), low);
        }
        x += _book.Date1904 ? 1462 : 0;
        if (x < 0 || x > 2958465) return Plain(Value.Of(x));
        var t = DateTime.FromOADate(x);
        var parts = (g["parts"] as JsonArray)?.Select(p => (string)p!).ToList() ?? [(string)g["by"]!];
        var labels = parts.Select(p => p switch
        {
            "years" => (t.Year.ToString(CultureInfo.InvariantCulture), t.Year),
            "quarters" => ("Qtr" + ((t.Month + 2) / 3), (t.Month + 2) / 3),
            "months" => (t.ToString("MMM", CultureInfo.InvariantCulture), t.Month),
            "days" => (t.ToString("d-MMM", CultureInfo.InvariantCulture), t.Month * 100 + t.Day),
            "hours" => (t.ToString("h tt", CultureInfo.InvariantCulture), t.Hour),
            "minutes" => (t.ToString(":mm", CultureInfo.InvariantCulture), t.Minute),
            _ => (t.ToString(":ss", CultureInfo.InvariantCulture), (double)t.Second),
        }).ToList();
        return Label(string.Join(" ", labels.Select(l => l.Item1)), labels.Select(l => (double)l.Item2).ToArray());
    }

    static int Compare(Item a, Item b)
    {
        if (a.Order is { } x && b.Order is { } y)
        {
            for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
                if (x[i].CompareTo(y[i]) is var c and not 0) return c;
            return x.Length.CompareTo(y.Length);
        }
        if (a.Order is not null || b.Order is not null) return a.Order is not null ? -1 : 1;
        return string.Compare(a.Label, b.Label, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>Keeps, within each group of the outer fields of the axis, the items the field's label, value and top-N filters pass.</summary>
    List<Record> FilterLevel(List<Record> records, List<JsonObject> axis, int level)
    {
        var entry = axis[level];
        var f = Index((string)entry["name"]!);
        var outer = axis.Take(level).Select(e => Index((string)e["name"]!)).ToList();
        var kept = new List<Record>();
        foreach (var group in records.GroupBy(r => string.Join("\u0001", outer.Select(o => r.Items[o].Label))))
        {
            IEnumerable<IGrouping<string, Record>> items = group.GroupBy(r => r.Items[f].Label).ToList();
            if (entry["labelFilter"] is JsonObject label)
            {
                var value = (string?)label["value"] ?? "";
                var comparison = StringComparison.InvariantCultureIgnoreCase;
                items = items.Where(i => (string?)label["op"] switch
                {
                    "beginsWith" => i.Key.StartsWith(value, comparison),
                    "endsWith" => i.Key.EndsWith(value, comparison),
                    "contains" => i.Key.Contains(value, comparison),
                    _ => i.Key.Equals(value, comparison),
                });
            }
            if (entry["valueFilter"] is JsonObject filter)
            {
                double v1 = (double?)filter["value1"] ?? 0, v2 = (double?)filter["value2"] ?? 0;
                items = items.Where(i => Number(Measure(i, (int?)filter["dataField"] ?? 0)) is var x && (string?)filter["op"] switch
                {
                    "ge" => x >= v1, "gt" => x > v1, "le" => x <= v1, "lt" => x < v1, "eq" => x == v1, "ne" => x != v1,
                    _ => x >= v1 && x <= v2,
                });
            }
            if (entry["topNFilter"] is JsonObject top)
            {
                int df = (int?)top["dataField"] ?? 0;
                double n = (double?)top["value"] ?? 0;
                var bottom = top["bottom"]?.GetValue<bool>() == true;
                var ranked = items.Select(i => (Item: i, Value: Number(Measure(i, df)))).Where(i => !double.IsNaN(i.Value)).ToList();
                ranked.Sort((a, b) => bottom ? a.Value.CompareTo(b.Value) : b.Value.CompareTo(a.Value));
                double total = ranked.Sum(i => i.Value), sum = 0;
                items = (top["byPercent"]?.GetValue<bool>() == true
                    ? ranked.TakeWhile(i => (sum += i.Value) - i.Value < total * n / 100)
                    : ranked.Take((int)Math.Ceiling(n))).Select(i => i.Item).ToList();
            }
            foreach (var i in items) kept.AddRange(i);
        }
        return kept;
    }

    static double Number(Value v) => v.Kind == Kind.Number ? v.Num : double.NaN;

    /// <summary>The aggregate of data field <paramref name="df"/> over records; a calculated field applies its formula to the fields' sums.</summary>
    Value Measure(IEnumerable<Record> records, int df)
    {
        if (df < 0 || df >= _data.Count) return Value.Error(4);
        var name = (string)_data[df]["name"]!;
        var list = records.ToList();
        if (Formula("calculatedFields", e => (string)e["name"]! == name) is { } formula) return Evaluate(formula, n => FieldSum(n, list));
        var f = Index(name);
        if (f < 0) return Value.Error(4);
        return Aggregate((string?)_data[df]["aggregation"], list.Select(r => r.Values[f]).ToList());
    }

    /// <summary>
    /// The aggregate named by an AggregateFunction token (sum when null or unknown): count counts the non-blank
    /// values, the others work on the numbers; too few numbers for an average or a spread give #DIV/0!.
    /// Consolidation uses it too.
    /// </summary>
    public static Value Aggregate(string? function, List<Value> values)
    {
        var nums = values.Where(v => v.Kind == Kind.Number).Select(v => v.Num).ToList();
        int count = nums.Count;
        double mean = count > 0 ? nums.Average() : 0, squares = nums.Sum(x => (x - mean) * (x - mean));
        Value Of(double x, int least = 0) => count < least ? Value.Error(2) : Value.Of(x);
        return function switch
        {
            "count" => Value.Of(values.Count(v => v.Kind != Kind.Blank)),
            "countNums" => Value.Of(count),
            "average" => Of(mean, 1),
            "max" => Of(count > 0 ? nums.Max() : 0),
            "min" => Of(count > 0 ? nums.Min() : 0),
            "product" => Of(count > 0 ? nums.Aggregate(1.0, (a, x) => a * x) : 0),
            "stdDev" => Of(Math.Sqrt(squares / (count - 1)), 2),
            "stdDevp" => Of(Math.Sqrt(squares / count), 1),
            "var" => Of(squares / (count - 1), 2),
            "varp" => Of(squares / count, 1),
            _ => Value.Of(nums.Sum()),
        };
    }

    /// <summary>A field's sum over records (a calculated field: its formula over the sums), or null for an unknown name.</summary>
    Value? FieldSum(string name, List<Record> records)
    {
        if (Formula("calculatedFields", e => ((string)e["name"]!).Equals(name, StringComparison.OrdinalIgnoreCase)) is { } formula)
            return Evaluate(formula, n => FieldSum(n, records));
        var f = Index(name);
        return f < 0 ? null : Value.Of(records.Sum(r => r.Values[f].Kind == Kind.Number ? r.Values[f].Num : 0));
    }

    string? Formula(string key, Func<JsonObject, bool> match) =>
        _pivot.Entries(key).FirstOrDefault(match) is { } e ? ((string)e["formula"]!).TrimStart('=') : null;

    /// <summary>The value at a row and column key: blank without records; a calculated item evaluates its formula over its sibling items.</summary>
    Value Cell(List<(int Field, string Label)> key, int df)
    {
        for (var i = 0; i < key.Count; i++)
        {
            var (f, label) = key[i];
            if (Formula("calculatedItems", e => Index((string)e["field"]!) == f && (string)e["name"]! == label) is not { } formula) continue;
            var items = _records.Select(r => r.Items[f].Label).Distinct().ToList();
            return Evaluate(formula, n => items.Find(l => l.Equals(n, StringComparison.OrdinalIgnoreCase)) is { } item
                ? Cell(key.Select((k, j) => j == i ? (f, item) : k).ToList(), df) : null);
        }
        var matching = _records.Where(r => key.All(k => r.Items[k.Field].Label == k.Label)).ToList();
        return matching.Count == 0 ? Value.Blank : Measure(matching, df);
    }

    /// <summary>A formula whose names are resolved by <paramref name="resolve"/> (unknown names give #NAME?).</summary>
    Value Evaluate(string formula, Func<string, Value?> resolve)
    {
        if (++_depth > 16) return Value.Error(5);
        try { return Calc.ToCell(Evaluator.Evaluate(formula, new Context(new NameHost(_book, resolve), _sheet, 0, 0)), blankAsZero: true); }
        catch (FormulaSyntaxException) { return Value.Error(5); }
        finally { _depth--; }
    }

    sealed class NameHost(Book book, Func<string, Value?> resolve) : IFormulaHost
    {
        public int FindSheet(string name) => -1;
        public FValue Cell(int sheet, int row, int col) => FValue.Blank;
        public (int Rows, int Cols) Extent(int sheet) => (0, 0);
        public string? NameFormula(string name, int sheet) => resolve(name) is not { } v ? null : v.Kind switch
        {
            Kind.Number => Text(v.Num),
            Kind.Error => v.Display,
            _ => "0",
        };
        public bool Date1904 => book.Date1904;
        public bool IsUserFunction(string name) => false;
        public FValue CallUserFunction(string name, FValue[] args) => FValue.Error(Errors.Name);
    }

    string Display(JsonObject entry) => (string?)entry["caption"] ?? (string)entry["name"]!;

    /// <summary>The item lines of an axis from <paramref name="level"/> down, under the items of <paramref name="key"/>.</summary>
    void Lines(List<Line> lines, List<JsonObject> axis, int level, List<(int, string)> key, List<Record> records, bool compact, bool tabular, int width)
    {
        var entry = axis[level];
        var f = Index((string)entry["name"]!);
        var items = records.GroupBy(r => r.Items[f].Label).Select(g => (g.First().Items[f], g.ToList())).ToList();
        var sort = entry["sort"] as JsonObject;
        var by = (int?)sort?["byValueDataField"] ?? -1;
        items.Sort((a, b) => by >= 0 ? Number(Measure(a.Item2, by)).CompareTo(Number(Measure(b.Item2, by))) : Compare(a.Item1, b.Item1));
        if (sort?["ascending"]?.GetValue<bool>() == false) items.Reverse();
        foreach (var calculated in _pivot.Entries("calculatedItems").Where(e => Index((string)e["field"]!) == f))
            items.Add((Plain(Value.Of((string)calculated["name"]!)), []));
        var column = compact ? 0 : level;
        var subtotals = entry["showSubtotals"]?.GetValue<bool>() != false;
        foreach (var (item, sub) in items)
        {
            List<(int, string)> inner = [.. key, (f, item.Label)];
            Value[] Labels(Value label)
            {
                var labels = new Value[width];
                labels[column] = label;
                return labels;
            }
            if (level == axis.Count - 1) lines.Add(new Line(Labels(item.Cell), inner, true));
            else if (tabular)
            {
                var start = lines.Count;
                Lines(lines, axis, level + 1, inner, sub, compact, tabular, width);
                if (lines.Count > start) lines[start].Labels[column] = item.Cell;
                if (subtotals) lines.Add(new Line(Labels(Value.Of(item.Label + " Total")), inner, true));
            }
            else
            {
                lines.Add(new Line(Labels(item.Cell), inner, subtotals));
                Lines(lines, axis, level + 1, inner, sub, compact, tabular, width);
            }
        }
    }

    /// <summary>The output grid (rows of equal width) and its geometry.</summary>
    public (List<Value[]> Grid, PivotArea Area) Grid()
    {
        var m = _pivot.Model;
        var layout = (string?)m["layout"] ?? "compact";
        var caption = Value.Of((string?)m["grandTotalCaption"] ?? "Grand Total");
        int r = _rows.Count, c = _cols.Count, d = _data.Count;
        var labelColumns = r == 0 ? 0 : layout == "compact" ? 1 : r;
        var (rowLines, colLines) = (_rowLines, _colLines);
        if (r > 0)
        {
            Lines(rowLines, _rows, 0, [], _records, layout == "compact", layout == "tabular", labelColumns);
            ItemRows = rowLines.Count;
            if (m["grandTotalRow"]?.GetValue<bool>() == true) rowLines.Add(new Line([caption, .. new Value[labelColumns - 1]], [], true));
        }
        else rowLines.Add(new Line([], [], true));
        if (c > 0)
        {
            Lines(colLines, _cols, 0, [], _records, false, true, c);
            if (m["grandTotalColumn"]?.GetValue<bool>() == true) colLines.Add(new Line([caption, .. new Value[c - 1]], [], true));
        }
        else colLines.Add(new Line([], [], true));
        var valueColumns = colLines.SelectMany(line => Enumerable.Range(0, d).Select(df => (Line: line, Df: df))).ToList();
        var pageRows = _pages.Count > 0 ? _pages.Count + 1 : 0;
        var headerRows = c > 0 ? c + 1 : 1;
        var width = Math.Max(labelColumns + valueColumns.Count, pageRows > 0 ? 2 : 1);
        var grid = new List<Value[]>();
        Value[] Row()
        {
            grid.Add(new Value[width]);
            return grid[^1];
        }
        foreach (var page in _pages)
        {
            var row = Row();
            (row[0], row[1]) = (Value.Of(Display(page)), Value.Of((string?)page["selected"] ?? "(All)"));
        }
        if (pageRows > 0) Row();
        for (var h = 0; h < headerRows; h++)
        {
            var row = Row();
            for (var j = 0; j < valueColumns.Count; j++)
                row[labelColumns + j] = h < c ? (valueColumns[j].Df == 0 ? valueColumns[j].Line.Labels[h] : Value.Blank)
                    : Value.Of((string?)_data[valueColumns[j].Df]["displayName"] ?? "");
            if (h < c && labelColumns > 0) row[labelColumns - 1] = Value.Of(Display(_cols[h]));
            for (var i = 0; h == headerRows - 1 && i < labelColumns; i++)
                row[i] = Value.Of(labelColumns < r ? "Row Labels" : Display(_rows[i]));
        }
        foreach (var line in rowLines)
        {
            var row = Row();
            line.Labels.CopyTo(row, 0);
            for (var j = 0; line.Values && j < valueColumns.Count; j++)
                row[labelColumns + j] = Show([.. line.Key], [.. valueColumns[j].Line.Key], valueColumns[j].Df);
        }
        return (grid, new PivotArea
        {
            Rows = grid.Count, Cols = width, Top = pageRows + headerRows, LabelColumns = labelColumns, ItemRows = ItemRows,
            ValueColumns = valueColumns.Count(v => c == 0 || v.Line.Key.Count > 0),
        });
    }

    /// <summary>
    /// The value of a row and column key through the data field's show-values-as mode. The modes on a base field work
    /// along its items in the order shown, the other fields fixed: difference from, percent of and percent difference
    /// from its base item ("(previous)" and "(next)" name the neighbours, the first and last item being their own),
    /// running totals, ranks, and percent of the parent (the base field's item holding the cell). Cells summed across
    /// the base field are blank (100% for percent of parent); a base field off the row and column areas, or a base
    /// item not in the pivot, gives #N/A.
    /// </summary>
    Value Show(List<(int Field, string Label)> row, List<(int Field, string Label)> column, int df)
    {
        var value = Cell([.. row, .. column], df);
        var (mode, name) = ((string?)_data[df]["showDataAs"], (string?)_data[df]["baseItem"]);
        if (value.Kind != Kind.Number || mode is null or "normal") return value;
        var v = value.Num;
        double Whole(List<(int, string)> r, List<(int, string)> c) => Number(Cell([.. r, .. c], df));
        Value Ratio(double x, double total) => total == 0 || double.IsNaN(total) ? Value.Error(2) : Value.Of(x / total);
        List<(int, string)> Parent(List<(int, string)> key) => key.Count > 0 ? key[..^1] : key;
        switch (mode)
        {
            case "percentOfTotal": return Ratio(v, Whole([], []));
            case "percentOfRow": return Ratio(v, Whole(row, []));
            case "percentOfCol": return Ratio(v, Whole([], column));
            case "percentOfParentRow": return Ratio(v, Whole(Parent(row), column));
            case "percentOfParentCol": return Ratio(v, Whole(row, Parent(column)));
            case "index": return Ratio(v * Whole([], []), Whole(row, []) * Whole([], column));
        }
        var f = Index((string?)_data[df]["baseField"]);
        int Level(List<JsonObject> axis) => axis.FindIndex(e => Index((string)e["name"]!) == f);
        var onRows = Level(_rows) >= 0;
        var (axisKey, lines, level) = onRows ? (row, _rowLines, Level(_rows)) : (column, _colLines, Level(_cols));
        var byItem = mode is "difference" or "percentDiff" or "percent";
        if (level < 0 || byItem && name is not ("(previous)" or "(next)") && !lines.Any(l => l.Key.Count > level && l.Key[level].Label == name))
            return Value.Error(7);
        if (axisKey.Count <= level) return mode == "percentOfParent" ? Ratio(v, v) : Value.Blank;
        double On(List<(int, string)> key) => onRows ? Whole(key, column) : Whole(row, key);
        var items = lines.Where(l => l.Key.Count > level && l.Key.Take(level).SequenceEqual(axisKey.Take(level)))
            .Select(l => l.Key[level].Label).Distinct().Select(i => (Label: i, Value: On([.. axisKey[..level], (f, i), .. axisKey[(level + 1)..]]))).ToList();
        var at = items.FindIndex(i => i.Label == axisKey[level].Label);
        double Running(int last) => items.Take(last + 1).Where(i => !double.IsNaN(i.Value)).Sum(i => i.Value);
        var b = name == "(previous)" ? items[Math.Max(at - 1, 0)] : name == "(next)" ? items[Math.Min(at + 1, items.Count - 1)]
            : items.FirstOrDefault(i => i.Label == name, (Label: name!, Value: double.NaN));
        return mode switch
        {
            "percentOfParent" => Ratio(v, On(axisKey[..(level + 1)])),
            "difference" or "percentDiff" when b.Label == items[at].Label => Value.Blank,
            "difference" => Value.Of(v - (double.IsNaN(b.Value) ? 0 : b.Value)),
            "percentDiff" => Ratio(v - b.Value, b.Value),
            "percent" => Ratio(v, b.Value),
            "runTotal" => Value.Of(Running(at)),
            "runTotalPercent" => Ratio(Running(at), Running(items.Count - 1)),
            "rankAscending" => Value.Of(1 + items.Count(i => i.Value < v)),
            "rankDescending" => Value.Of(1 + items.Count(i => i.Value > v)),
            _ => value,
        };
    }
}
