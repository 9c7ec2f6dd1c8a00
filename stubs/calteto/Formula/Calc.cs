// A stand-in for the native calteto engine: calculates a workbook's formulas with the evaluator.
using Calteto.Engine.Formulas;
using FValue = Calteto.Engine.Formulas.Value;

namespace Calteto.Engine;

/// <summary>
/// Recalculation, ad-hoc evaluation, precedents and dependents over a <see cref="Book"/>. Callers hold the
/// workbook's lock (Abi.Run does). Formulas are kept as text in <see cref="Cell.Formula"/> with their last
/// result in <see cref="Cell.Value"/>.
/// </summary>
public sealed class Calc : IFormulaHost
{
    readonly Book _book;
    /// <summary>Live: formula cells are calculated when read; otherwise their cached values are used.</summary>
    readonly bool _live;
    readonly HashSet<(int, long)> _done = [], _busy = [];
    readonly Dictionary<int, (int, int)> _extents = [];
    bool _circular;
    double _change;

    Calc(Book book, bool live)
    {
        _book = book;
        _live = live;
    }

    /// <summary>Call after any change to cell values or formulas: recalculates unless the calc mode is manual (1).</summary>
    public static void Changed(Book book)
    {
        if (book.CalcMode != 1) Recalculate(book);
    }

    /// <summary>Calculates every formula of the workbook. A circular reference without iterative calculation keeps
    /// the values its cells last had; with it, passes repeat until nothing moves by more than MaxChange.</summary>
    public static void Recalculate(Book book)
    {
        int passes = book.Iterative ? Math.Max(1, book.MaxIterations) : 1;
        for (int i = 0; i < passes; i++)
        {
            var calc = new Calc(book, true);
            for (int s = 0; s < book.Sheets.Count; s++)
                foreach (var (key, cell) in book.Sheets[s].Cells.Where(c => c.Value.Formula is not null).ToList())
                    calc.Compute(s, key, cell);
            if (!calc._circular || calc._change <= book.MaxChange) break;
        }
    }

    /// <summary>Evaluates canonical formula text in the context of a sheet without writing a cell (Fail 2 if it does not parse).</summary>
    public static Value Evaluate(Book book, string formula, int sheet)
    {
        var node = Parse(formula);
        book.SheetAt(sheet);
        var calc = new Calc(book, false);
        var ctx = new Context(calc, sheet, 0, 0);
        return ToCell(Evaluator.Deref(ctx, Evaluator.Eval(node, ctx)), blankAsZero: false);
    }

    /// <summary>Parses canonical text, failing with status 2 when it does not parse.</summary>
    public static Node Parse(string formula)
    {
        try { return Parser.Parse(formula); }
        catch (FormulaSyntaxException e) { throw Fail.Formula($"cannot parse formula '{formula}': {e.Message}"); }
    }

    void Compute(int s, long key, Cell cell)
    {
        if (_done.Contains((s, key))) return;
        if (_busy.Contains((s, key))) { _circular = true; return; }
        var sheet = _book.Sheets[s];
        var (row, col) = Sheet.Unkey(key);
        var group = sheet.GroupAt(row, col);
        var anchor = group is null ? null : sheet.Find(group.R1, group.C1);
        if (group is null || anchor?.Formula != cell.Formula)
        {
            _busy.Add((s, key));
            var result = Run(cell.Formula!, s, row, col);
            _busy.Remove((s, key));
            Store(cell, ToCell(result, blankAsZero: true));
            _done.Add((s, key));
            return;
        }
        var members = sheet.CellsIn(group.R1, group.C1, group.R2, group.C2).Where(m => m.Cell.Formula == cell.Formula).ToList();
        foreach (var m in members) _busy.Add((s, Sheet.Key(m.Row, m.Col)));
        var value = Run(cell.Formula!, s, group.R1, group.C1);
        foreach (var m in members)
        {
            int r = m.Row - group.R1, c = m.Col - group.C1;
            var element = value.Kind != ValueKind.Array ? value
                : r < value.Array!.GetLength(0) && c < value.Array.GetLength(1) ? value.Array[r, c] : FValue.Error(Errors.NA);
            Store(m.Cell, ToCell(element, blankAsZero: true));
            _busy.Remove((s, Sheet.Key(m.Row, m.Col)));
            _done.Add((s, Sheet.Key(m.Row, m.Col)));
        }
    }

    FValue Run(string formula, int sheet, int row, int col)
    {
        try { return Evaluator.Evaluate(formula, new Context(this, sheet, row, col)); }
        catch (FormulaSyntaxException) { return FValue.Error(Errors.Name); }
    }

    void Store(Cell cell, Value value)
    {
        var old = cell.Value;
        if (old.Kind == Kind.Number && value.Kind == Kind.Number) _change = Math.Max(_change, Math.Abs(old.Num - value.Num));
        else if (old != value) _change = double.PositiveInfinity;
        cell.Value = value;
    }

    /// <summary>An evaluator value as a cell value: an array gives its first element; a blank formula result reads 0.</summary>
    public static Value ToCell(FValue v, bool blankAsZero)
    {
        if (v.Kind == ValueKind.Array) v = v.Array![0, 0];
        return v.Kind switch
        {
            ValueKind.Number => Value.Of(v.Number),
            ValueKind.Text => Value.Of(v.Text),
            ValueKind.Bool => Value.Of(v.Bool),
            ValueKind.Error => Value.Error(v.ErrorCode),
            _ => blankAsZero ? Value.Of(0) : Value.Blank,
        };
    }

    public static FValue ToFormula(Value v) => FValue.FromWire((byte)v.Kind, v.Num, v.Str);

    // ---------- IFormulaHost ----------

    public int FindSheet(string name) => _book.IndexOf(name);

    public FValue Cell(int sheet, int row, int col)
    {
        if (sheet < 0 || sheet >= _book.Sheets.Count) return FValue.Error(Errors.Ref);
        var cell = _book.Sheets[sheet].Find(row, col);
        if (cell is null) return FValue.Blank;
        if (_live && cell.Formula is not null) Compute(sheet, Sheet.Key(row, col), cell);
        return ToFormula(cell.Value);
    }

    public (int Rows, int Cols) Extent(int sheet)
    {
        if (!_extents.TryGetValue(sheet, out var e))
            _extents[sheet] = e = _book.Sheets[sheet].UsedBounds() is { } b ? (b.R2 + 1, b.C2 + 1) : (0, 0);
        return e;
    }

    public string? NameFormula(string name, int sheet) => FindName(_book, name, sheet)?.Formula;

    public static DefinedName? FindName(Book book, string name, int sheet) =>
        book.Names.FirstOrDefault(n => n.Scope == sheet && n.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? book.Names.FirstOrDefault(n => n.Scope == -1 && n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public bool Date1904 => _book.Date1904;

    public bool IsUserFunction(string name) => Udf.IsRegistered(_book, name);

    public FValue CallUserFunction(string name, FValue[] args) => Udf.Call(_book, name, args);

    /// <summary>
    /// Rewrites the workbook's formulas after rows (rows = true) or columns of one sheet were inserted (count &gt; 0,
    /// before index <paramref name="at"/>) or deleted (count &lt; 0, starting at <paramref name="at"/>); call it after
    /// moving the cells. Cell formulas on every sheet and defined names are shifted with
    /// <see cref="FormulaText.ShiftReferences"/> (band: see there), array groups on the sheet move or shrink with their
    /// cells, and the workbook recalculates per its calc mode. Text that does not parse is left as it is.
    /// </summary>
    public static void ShiftFormulas(Book book, int sheet, bool rows, int at, int count, int bandFirst = 0, int bandLast = int.MaxValue)
    {
        string changed = book.SheetAt(sheet).Name;
        string Shift(string formula, string home)
        {
            try { return FormulaText.ShiftReferences(formula, home, changed, rows, at, count, bandFirst, bandLast); }
            catch (FormulaSyntaxException) { return formula; }
        }
        foreach (var s in book.Sheets)
            foreach (var cell in s.Cells.Values)
                if (cell.Formula is { } f) cell.Formula = Shift(f, s.Name);
        foreach (var n in book.Names) n.Formula = Shift(n.Formula, n.Scope >= 0 && n.Scope < book.Sheets.Count ? book.Sheets[n.Scope].Name : "");
        var groups = book.Sheets[sheet].ArrayGroups;
        foreach (var g in groups.ToList())
        {
            var moved = FormulaText.References(Shift(A1.Range(g.R1, g.C1, g.R2, g.C2), changed));
            if (moved.Count == 0) { groups.Remove(g); continue; }
            (g.R1, g.C1, g.R2, g.C2) = moved[0].Bounds;
        }
        Changed(book);
    }

    // ---------- precedents and dependents ----------

    /// <summary>The areas a formula reads, through defined names too; whole rows and columns are clipped to the used range.</summary>
    public static List<RefArea> Areas(Book book, int sheet, string formula, int depth = 0)
    {
        var areas = new List<RefArea>();
        List<Reference> refs;
        List<(string? Sheet, string Name)> names;
        try { (refs, names) = (FormulaText.References(formula), FormulaText.Names(formula)); }
        catch (FormulaSyntaxException) { return areas; }
        var calc = new Calc(book, false);
        foreach (var r in refs)
        {
            int s = r.Sheet is null ? sheet : book.IndexOf(r.Sheet);
            if (s < 0) continue;
            var (r1, c1, r2, c2) = r.Bounds;
            areas.Add(Evaluator.Clip(new Context(calc, s, 0, 0), new RefArea(s, r1, c1, r2, c2)));
        }
        foreach (var (prefix, name) in names)
        {
            int scope = prefix is null ? sheet : book.IndexOf(prefix);
            if (depth < 8 && scope >= 0 && FindName(book, name, scope) is { } n) areas.AddRange(Areas(book, scope, n.Formula, depth + 1));
        }
        return areas;
    }

    /// <summary>Every cell the formula at (sheet,row,col) reads, ranges expanded.</summary>
    public static List<(int Sheet, int Row, int Col)> Precedents(Book book, int sheet, int row, int col)
    {
        var formula = book.SheetAt(sheet).Find(row, col)?.Formula;
        var cells = new List<(int, int, int)>();
        if (formula is null) return cells;
        foreach (var a in Areas(book, sheet, formula))
            for (int r = a.Row1; r <= a.Row2; r++)
                for (int c = a.Col1; c <= a.Col2; c++)
                    if (!cells.Contains((a.Sheet, r, c))) cells.Add((a.Sheet, r, c));
        return cells;
    }

    /// <summary>Formula cells that read (sheet,row,col) directly, or (all) through other formulas too.</summary>
    public static List<(int Sheet, int Row, int Col)> Dependents(Book book, int sheet, int row, int col, bool all)
    {
        book.SheetAt(sheet);
        var formulas = new List<(int S, int R, int C, List<RefArea> Areas)>();
        for (int s = 0; s < book.Sheets.Count; s++)
            foreach (var (key, cell) in book.Sheets[s].Cells)
                if (cell.Formula is not null)
                {
                    var (r, c) = Sheet.Unkey(key);
                    formulas.Add((s, r, c, Areas(book, s, cell.Formula)));
                }
        var found = new List<(int, int, int)>();
        var queue = new Queue<(int S, int R, int C)>([(sheet, row, col)]);
        while (queue.Count > 0)
        {
            var (s0, r0, c0) = queue.Dequeue();
            foreach (var f in formulas)
            {
                if (found.Contains((f.S, f.R, f.C)) || (f.S, f.R, f.C) == (sheet, row, col)) continue;
                if (!f.Areas.Any(a => a.Sheet == s0 && r0 >= a.Row1 && r0 <= a.Row2 && c0 >= a.Col1 && c0 <= a.Col2)) continue;
                found.Add((f.S, f.R, f.C));
                if (all) queue.Enqueue((f.S, f.R, f.C));
            }
        }
        return found;
    }

    // ---------- goal seek ----------

    /// <summary>Finds the value of the changing cell that makes the target formula equal the goal (secant steps);
    /// writes it and recalculates. Fails with status 3 when none is found.</summary>
    public static double GoalSeek(Book book, int ts, int tr, int tc, double goal, int cs, int cr, int cc)
    {
        var target = book.SheetAt(ts).Find(tr, tc);
        if (target?.Formula is null) throw Fail.Api("the goal-seek target cell holds no formula");
        var changing = book.SheetAt(cs);
        var original = changing.ValueAt(cr, cc);
        double F(double x)
        {
            changing.SetValue(cr, cc, Value.Of(x));
            Recalculate(book);
            var v = book.Sheets[ts].ValueAt(tr, tc);
            return v.Kind == Kind.Number ? v.Num - goal : double.NaN;
        }
        double x0 = original.Kind == Kind.Number ? original.Num : 0, x1 = x0 + Math.Max(Math.Abs(x0) * 0.01, 0.01);
        double f0 = F(x0), f1 = F(x1);
        for (int i = 0; i < 200 && double.IsFinite(f0) && double.IsFinite(f1); i++)
        {
            if (Math.Abs(f1) < 1e-9) return x1;
            double x2 = f1 == f0 ? x1 + 1 : x1 - f1 * (x1 - x0) / (f1 - f0);
            (x0, f0, x1) = (x1, f1, x2);
            f1 = F(x1);
        }
        changing.SetValue(cr, cc, original);
        Recalculate(book);
        throw Fail.Api("goal seek found no value that reaches the target");
    }
}
