// A stand-in for the native calteto engine: the built-in worksheet functions it evaluates (the catalogue lists exactly these).
using System.Text;
using System.Text.RegularExpressions;

namespace Calteto.Engine.Formulas;

/// <summary>Evaluated arguments with scalar accessors; the first failing conversion is kept in Error.</summary>
public sealed class Args(Context ctx, Value[] values)
{
    public Context Ctx { get; } = ctx;
    public Value[] Values { get; } = values;
    public Value? Error;
    public int Count => Values.Length;
    public bool Has(int i) => i < Values.Length && Values[i].Kind != ValueKind.Blank;
    public Value Scalar(int i) => Has(i) ? Evaluator.Scalar(Ctx, Values[i]) : Value.Blank;

    public double N(int i, double fallback = 0)
    {
        if (!Has(i)) return fallback;
        if (Evaluator.Num(Scalar(i), out double d, out var e)) return d;
        Error ??= e;
        return 0;
    }

    public string S(int i, string fallback = "")
    {
        if (!Has(i)) return fallback;
        var v = Scalar(i);
        if (v.IsError) { Error ??= v; return ""; }
        return Evaluator.Text(v);
    }

    public bool B(int i, bool fallback)
    {
        if (!Has(i)) return fallback;
        if (Evaluator.Bool(Scalar(i), out bool b, out var e)) return b;
        Error ??= e;
        return false;
    }

    /// <summary>A range or array argument as an array; a scalar as a 1x1 array.</summary>
    public Value[,] Grid(int i)
    {
        var v = i < Values.Length ? Evaluator.Deref(Ctx, Values[i]) : Value.Blank;
        return v.Kind == ValueKind.Array ? v.Array! : new[,] { { v } };
    }

    public Value Result(Value v) => Error ?? v;
    public Value Result(double d) => Error ?? Value.Of(d);
}

public static class Functions
{
    delegate Value Fn(Args a);

    static readonly Dictionary<string, Fn?> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SUM"] = a => Numbers(a, out var l) ?? Value.Of(l.Sum()),
        ["AVERAGE"] = a => Numbers(a, out var l) ?? (l.Count == 0 ? Value.Error(Errors.Div0) : Value.Of(l.Average())),
        ["MIN"] = a => Numbers(a, out var l) ?? Value.Of(l.Count == 0 ? 0 : l.Min()),
        ["MAX"] = a => Numbers(a, out var l) ?? Value.Of(l.Count == 0 ? 0 : l.Max()),
        ["PRODUCT"] = a => Numbers(a, out var l) ?? Value.Of(l.Count == 0 ? 0 : l.Aggregate(1.0, (x, y) => x * y)),
        ["STDEV"] = a => Numbers(a, out var l) ?? Spread(l, 1, Math.Sqrt),
        ["STDEVP"] = a => Numbers(a, out var l) ?? Spread(l, 0, Math.Sqrt),
        ["VAR"] = a => Numbers(a, out var l) ?? Spread(l, 1, x => x),
        ["VARP"] = a => Numbers(a, out var l) ?? Spread(l, 0, x => x),
        ["COUNT"] = a => Value.Of(Count(a, v => v.Kind == ValueKind.Number, v => Evaluator.Num(v, out _, out _) && !v.IsError)),
        ["COUNTA"] = a => Value.Of(Count(a, v => v.Kind != ValueKind.Blank, v => v.Kind != ValueKind.Blank)),
        ["COUNTBLANK"] = a => Value.Of(Items(a.Ctx, a.Values[0]).Count(v => v.Kind == ValueKind.Blank || (v.Kind == ValueKind.Text && v.Text.Length == 0))),
        ["SUMPRODUCT"] = SumProduct,
        ["ROUND"] = a => a.Result(Round(a.N(0), (int)a.N(1), x => Math.Round(x, MidpointRounding.AwayFromZero))),
        ["ROUNDUP"] = a => a.Result(Round(a.N(0), (int)a.N(1), x => x < 0 ? Math.Floor(x) : Math.Ceiling(x))),
        ["ROUNDDOWN"] = a => a.Result(Round(a.N(0), (int)a.N(1), Math.Truncate)),
        ["INT"] = a => a.Result(Math.Floor(a.N(0))),
        ["MOD"] = a => { double x = a.N(0), y = a.N(1); return a.Result(y == 0 ? Value.Error(Errors.Div0) : Value.Of(x - y * Math.Floor(x / y))); },
        ["ABS"] = a => a.Result(Math.Abs(a.N(0))),
        ["SQRT"] = a => { double x = a.N(0); return a.Result(x < 0 ? Value.Error(Errors.Num) : Value.Of(Math.Sqrt(x))); },
        ["POWER"] = a => a.Result(Math.Pow(a.N(0), a.N(1))),
        ["PI"] = a => Value.Of(Math.PI),
        ["SIGN"] = a => a.Result(Math.Sign(a.N(0))),
        ["IF"] = null,
        ["IFERROR"] = null,
        ["IFNA"] = null,
        ["CHOOSE"] = null,
        ["AND"] = a => Logical(a, true),
        ["OR"] = a => Logical(a, false),
        ["NOT"] = a => a.Result(Value.Of(!a.B(0, false))),
        ["TRUE"] = a => Value.True,
        ["FALSE"] = a => Value.False,
        ["ISBLANK"] = a => Value.Of(a.Scalar(0).Kind == ValueKind.Blank),
        ["ISNUMBER"] = a => Value.Of(a.Scalar(0).Kind == ValueKind.Number),
        ["ISTEXT"] = a => Value.Of(a.Scalar(0).Kind == ValueKind.Text),
        ["ISERROR"] = a => Value.Of(a.Scalar(0).IsError),
        ["NA"] = a => Value.Error(Errors.NA),
        ["CONCATENATE"] = a => { var sb = new StringBuilder(); for (int i = 0; i < a.Count; i++) sb.Append(a.S(i)); return a.Result(Value.Of(sb.ToString())); },
        ["CONCAT"] = a =>
        {
            var sb = new StringBuilder();
            foreach (var v in a.Values.SelectMany(v => Items(a.Ctx, v)))
            {
                if (v.IsError) return v;
                sb.Append(Evaluator.Text(v));
            }
            return Value.Of(sb.ToString());
        },
        ["LEN"] = a => a.Result(a.S(0).Length),
        ["LEFT"] = a => { string s = a.S(0); int n = (int)a.N(1, 1); return a.Result(n < 0 ? Value.Error(Errors.Value) : Value.Of(s[..Math.Min(n, s.Length)])); },
        ["RIGHT"] = a => { string s = a.S(0); int n = (int)a.N(1, 1); return a.Result(n < 0 ? Value.Error(Errors.Value) : Value.Of(s[Math.Max(0, s.Length - n)..])); },
        ["MID"] = a =>
        {
            string s = a.S(0); int start = (int)a.N(1), n = (int)a.N(2);
            if (start < 1 || n < 0) return a.Result(Value.Error(Errors.Value));
            return a.Result(Value.Of(start > s.Length ? "" : s.Substring(start - 1, Math.Min(n, s.Length - start + 1))));
        },
        ["UPPER"] = a => a.Result(Value.Of(a.S(0).ToUpperInvariant())),
        ["LOWER"] = a => a.Result(Value.Of(a.S(0).ToLowerInvariant())),
        ["TRIM"] = a => a.Result(Value.Of(Regex.Replace(a.S(0).Trim(' '), " +", " "))),
        ["TEXT"] = a => { double x = a.N(0); string code = a.S(1); return a.Result(Value.Of(NumberFormat.Format(x, code, NumberFormat.Invariant, a.Ctx.Host.Date1904))); },
        ["VALUE"] = a => { string s = a.S(0); return a.Result(InputParser.TryNumber(s, out double d) ? Value.Of(d) : Value.Error(Errors.Value)); },
        ["REPT"] = a => { string s = a.S(0); int n = (int)a.N(1); return a.Result(n < 0 ? Value.Error(Errors.Value) : Value.Of(string.Concat(Enumerable.Repeat(s, n)))); },
        ["SUBSTITUTE"] = Substitute,
        ["FIND"] = a =>
        {
            string find = a.S(0), within = a.S(1); int start = (int)a.N(2, 1);
            int at = start < 1 || start > within.Length + 1 ? -1 : within.IndexOf(find, start - 1, StringComparison.Ordinal);
            return a.Result(at < 0 ? Value.Error(Errors.Value) : Value.Of(at + 1));
        },
        ["EXACT"] = a => a.Result(Value.Of(a.S(0) == a.S(1))),
        ["DATE"] = a =>
        {
            int y = (int)a.N(0), m = (int)a.N(1), d = (int)a.N(2);
            if (a.Error is not null) return a.Error;
            if (y < 1900) y += 1900;
            if (y > 9999 || y < 0) return Value.Error(Errors.Num);
            var date = new DateTime(y, 1, 1).AddMonths(m - 1).AddDays(d - 1);
            double s = DateSerial.ToSerial(date, a.Ctx.Host.Date1904);
            return s < 0 ? Value.Error(Errors.Num) : Value.Of(s);
        },
        ["YEAR"] = a => DatePart(a, d => d.Year),
        ["MONTH"] = a => DatePart(a, d => d.Month),
        ["DAY"] = a => DatePart(a, d => d.Day),
        ["HOUR"] = a => DatePart(a, d => d.Hour),
        ["MINUTE"] = a => DatePart(a, d => d.Minute),
        ["SECOND"] = a => DatePart(a, d => d.Second),
        ["WEEKDAY"] = a => { int type = (int)a.N(1, 1); return DatePart(a, d => ((int)d.DayOfWeek + (type == 2 ? 6 : type == 3 ? 5 : 0)) % 7 + (type == 3 ? 0 : 1)); },
        ["TIME"] = a => a.Result(((a.N(0) * 3600 + a.N(1) * 60 + a.N(2)) / 86400) % 1),
        ["TODAY"] = a => Value.Of(Math.Floor(DateSerial.ToSerial(DateTime.Now, a.Ctx.Host.Date1904))),
        ["NOW"] = a => Value.Of(DateSerial.ToSerial(DateTime.Now, a.Ctx.Host.Date1904)),
        ["SUBTOTAL"] = Subtotal,
        ["VLOOKUP"] = a => Lookup(a, true),
        ["HLOOKUP"] = a => Lookup(a, false),
        ["MATCH"] = Match,
        ["INDEX"] = Index,
        ["ROW"] = a => a.Values.Length > 0 && a.Values[0].Kind == ValueKind.Reference ? Value.Of(a.Values[0].Area.Row1 + 1) : Value.Of(a.Ctx.Row + 1),
        ["COLUMN"] = a => a.Values.Length > 0 && a.Values[0].Kind == ValueKind.Reference ? Value.Of(a.Values[0].Area.Col1 + 1) : Value.Of(a.Ctx.Col + 1),
        ["ROWS"] = a => a.Values[0].Kind == ValueKind.Reference ? Value.Of(a.Values[0].Area.Rows) : Value.Of(a.Grid(0).GetLength(0)),
        ["COLUMNS"] = a => a.Values[0].Kind == ValueKind.Reference ? Value.Of(a.Values[0].Area.Cols) : Value.Of(a.Grid(0).GetLength(1)),
        ["SUMIF"] = a => IfAggregate(a, l => Value.Of(l.Sum())),
        ["AVERAGEIF"] = a => IfAggregate(a, l => l.Count == 0 ? Value.Error(Errors.Div0) : Value.Of(l.Average())),
        ["COUNTIF"] = a => { var crit = Criterion(a.Scalar(1)); return Value.Of(Items(a.Ctx, a.Values[0]).Count(crit)); },
        ["SEQUENCE"] = a =>
        {
            int rows = (int)a.N(0), cols = (int)a.N(1, 1); double start = a.N(2, 1), step = a.N(3, 1);
            if (a.Error is not null) return a.Error;
            if (rows < 1 || cols < 1 || (long)rows * cols > 1_000_000) return Value.Error(Errors.Calc);
            var arr = new Value[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++) arr[r, c] = Value.Of(start + step * (r * cols + c));
            return Value.OfArray(arr);
        },
        ["TRANSPOSE"] = a =>
        {
            var g = a.Grid(0);
            var t = new Value[g.GetLength(1), g.GetLength(0)];
            for (int r = 0; r < g.GetLength(0); r++)
                for (int c = 0; c < g.GetLength(1); c++) t[c, r] = g[r, c];
            return Value.OfArray(t);
        },
    };

    /// <summary>The catalogue, upper case and sorted.</summary>
    public static readonly string[] Names = Table.Keys.Select(k => k.ToUpperInvariant()).Order(StringComparer.Ordinal).ToArray();

    public static bool Exists(string name) => Table.ContainsKey(name);

    static string Normalize(string name) =>
        name.StartsWith("_xlfn.", StringComparison.OrdinalIgnoreCase) || name.StartsWith("_xlws.", StringComparison.OrdinalIgnoreCase) ? name[6..] : name;

    public static Value Call(Context ctx, Call call)
    {
        string name = Normalize(call.Name);
        if (!Table.TryGetValue(name, out var fn))
        {
            if (!ctx.Host.IsUserFunction(name)) return Value.Error(Errors.Name);
            var values = call.Args.Select(n => Evaluator.Deref(ctx, Evaluator.Eval(n, ctx))).ToArray();
            return ctx.Host.CallUserFunction(name.ToUpperInvariant(), values);
        }
        if (fn is null) return Lazy(ctx, name.ToUpperInvariant(), call.Args);
        var args = new Args(ctx, call.Args.Select(n => Evaluator.Eval(n, ctx)).ToArray());
        if (args.Values.Any(v => v.Kind == ValueKind.Reference && v.Area.Sheet < 0)) return Value.Error(Errors.Ref);
        try { return fn(args); }
        catch (IndexOutOfRangeException) { return Value.Error(Errors.Value); }
        catch (ArgumentException) { return Value.Error(Errors.Value); }
    }

    static Value Lazy(Context ctx, string name, Node[] nodes)
    {
        if (nodes.Length == 0) return Value.Error(Errors.Value);
        Value Arg(int i) => i < nodes.Length ? Evaluator.Eval(nodes[i], ctx) : Value.Blank;
        switch (name)
        {
            case "IF":
            {
                var cond = Evaluator.Scalar(ctx, Arg(0));
                if (!Evaluator.Bool(cond, out bool b, out var e)) return e;
                return b ? Arg(1) : nodes.Length > 2 ? Arg(2) : Value.False;
            }
            case "CHOOSE":
            {
                if (!Evaluator.Num(Evaluator.Scalar(ctx, Arg(0)), out double d, out var e)) return e;
                int i = (int)d;
                return i >= 1 && i < nodes.Length ? Arg(i) : Value.Error(Errors.Value);
            }
            default:
            {
                var v = Evaluator.Deref(ctx, Arg(0));
                Value? alt = null;
                return Evaluator.Map(v, x => x.IsError && (name == "IFERROR" || x.ErrorCode == Errors.NA)
                    ? Evaluator.Scalar(ctx, alt ??= Evaluator.Deref(ctx, Arg(1))) : x);
            }
        }
    }

    /// <summary>The values of a range or array argument (whole rows and columns clipped), or the scalar itself.</summary>
    public static IEnumerable<Value> Items(Context ctx, Value v)
    {
        if (v.Kind == ValueKind.Reference)
        {
            var a = Evaluator.Clip(ctx, v.Area);
            for (int r = a.Row1; r <= a.Row2; r++)
                for (int c = a.Col1; c <= a.Col2; c++) yield return ctx.Host.Cell(a.Sheet, r, c);
        }
        else if (v.Kind == ValueKind.Array) foreach (var x in v.Array!) yield return x;
        else yield return v;
    }

    static bool IsRange(Value v) => v.Kind is ValueKind.Reference or ValueKind.Array;

    /// <summary>Numbers of the arguments: ranges give their numbers only, direct arguments are coerced.</summary>
    static Value? Numbers(Args a, out List<double> list)
    {
        list = [];
        foreach (var v in a.Values)
        {
            if (IsRange(v))
            {
                foreach (var x in Items(a.Ctx, v))
                {
                    if (x.IsError) return x;
                    if (x.Kind == ValueKind.Number) list.Add(x.Number);
                }
            }
            else if (v.Kind != ValueKind.Blank)
            {
                if (!Evaluator.Num(v, out double d, out var e)) return e;
                list.Add(d);
            }
        }
        return null;
    }

    static int Count(Args a, Func<Value, bool> inRange, Func<Value, bool> direct) =>
        a.Values.Sum(v => IsRange(v) ? Items(a.Ctx, v).Count(inRange) : direct(v) ? 1 : 0);

    static Value Logical(Args a, bool all)
    {
        bool any = false, result = all;
        foreach (var v in a.Values)
        {
            foreach (var x in IsRange(v) ? Items(a.Ctx, v) : [v])
            {
                if (x.IsError) return x;
                if (x.Kind is ValueKind.Blank || (x.Kind == ValueKind.Text && IsRange(v))) continue;
                if (!Evaluator.Bool(x, out bool b, out var e)) return e;
                any = true;
                result = all ? result && b : result || b;
            }
        }
        return any ? Value.Of(result) : Value.Error(Errors.Value);
    }

    static double Round(double x, int digits, Func<decimal, decimal> toInteger)
    {
        if (Math.Abs(x) >= 1e15 || digits > 15 || digits < -15) return x;
        decimal scale = 1;
        for (int i = 0; i < Math.Abs(digits); i++) scale *= 10;
        decimal v = (decimal)x;
        return (double)(digits >= 0 ? toInteger(v * scale) / scale : toInteger(v / scale) * scale);
    }

    static Value SumProduct(Args a)
    {
        var grids = Enumerable.Range(0, a.Count).Select(a.Grid).ToArray();
        if (grids.Length == 0) return Value.Error(Errors.Value);
        int rows = grids[0].GetLength(0), cols = grids[0].GetLength(1);
        if (grids.Any(g => g.GetLength(0) != rows || g.GetLength(1) != cols)) return Value.Error(Errors.Value);
        double sum = 0;
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                double p = 1;
                foreach (var g in grids)
                {
                    if (g[r, c].IsError) return g[r, c];
                    p *= g[r, c].Kind == ValueKind.Number ? g[r, c].Number : 0;
                }
                sum += p;
            }
        return Value.Of(sum);
    }

    static Value Substitute(Args a)
    {
        string s = a.S(0), old = a.S(1), with = a.S(2);
        if (a.Error is not null) return a.Error;
        if (old.Length == 0) return Value.Of(s);
        if (!a.Has(3)) return Value.Of(s.Replace(old, with, StringComparison.Ordinal));
        int n = (int)a.N(3), at = -1;
        for (int i = 0; i < n; i++)
            if ((at = s.IndexOf(old, at + 1, StringComparison.Ordinal)) < 0) return a.Result(Value.Of(s));
        return a.Result(Value.Of(s[..at] + with + s[(at + old.Length)..]));
    }

    static Value DatePart(Args a, Func<DateTime, int> part)
    {
        double serial = a.N(0);
        if (a.Error is not null) return a.Error;
        if (serial < 0) return Value.Error(Errors.Num);
        return Value.Of(part(DateSerial.FromSerial(serial, a.Ctx.Host.Date1904)));
    }

    /// <summary>The variance of a sample (lost = 1) or a population (lost = 0), mapped by finish.</summary>
    static Value Spread(List<double> l, int lost, Func<double, double> finish)
    {
        if (l.Count <= lost) return Value.Error(Errors.Div0);
        double mean = l.Average();
        return Value.Of(finish(l.Sum(x => (x - mean) * (x - mean)) / (l.Count - lost)));
    }

    static Value Subtotal(Args a)
    {
        int fn = (int)a.N(0) % 100;
        if (a.Error is not null) return a.Error;
        var rest = new Args(a.Ctx, a.Values[1..]);
        string? name = fn switch
        {
            1 => "AVERAGE", 2 => "COUNT", 3 => "COUNTA", 4 => "MAX", 5 => "MIN", 6 => "PRODUCT",
            7 => "STDEV", 8 => "STDEVP", 9 => "SUM", 10 => "VAR", 11 => "VARP", _ => null,
        };
        return name is null ? Value.Error(Errors.Value) : Table[name]!(rest);
    }

    static Value Lookup(Args a, bool vertical)
    {
        var key = a.Scalar(0);
        var g = a.Grid(1);
        int index = (int)a.N(2);
        bool approximate = a.B(3, true);
        if (a.Error is not null) return a.Error;
        if (key.IsError) return key;
        int lines = vertical ? g.GetLength(0) : g.GetLength(1), width = vertical ? g.GetLength(1) : g.GetLength(0);
        if (index < 1) return Value.Error(Errors.Value);
        if (index > width) return Value.Error(Errors.Ref);
        Value At(int line, int i) => vertical ? g[line, i] : g[i, line];
        int found = Find(Enumerable.Range(0, lines).Select(l => At(l, 0)).ToArray(), key, approximate ? 1 : 0);
        return found < 0 ? Value.Error(Errors.NA) : At(found, index - 1);
    }

    /// <summary>Position of key: type 0 exact (wildcards in text), 1 largest not above, -1 smallest not below; -1 when absent.</summary>
    static int Find(Value[] items, Value key, int type)
    {
        int best = -1;
        var exact = type == 0 ? Criterion(key, wildcards: true) : null;
        for (int i = 0; i < items.Length; i++)
        {
            var v = items[i];
            if (exact is not null) { if (exact(v)) return i; continue; }
            if (v.Kind is ValueKind.Blank or ValueKind.Error || (v.Kind == ValueKind.Text) != (key.Kind == ValueKind.Text)) continue;
            int c = Evaluator.Compare(v, key);
            if (c == 0) return i;
            if (type > 0 && c < 0 && (best < 0 || Evaluator.Compare(v, items[best]) > 0)) best = i;
            if (type < 0 && c > 0 && (best < 0 || Evaluator.Compare(v, items[best]) < 0)) best = i;
        }
        return best;
    }

    static Value Match(Args a)
    {
        var key = a.Scalar(0);
        var g = a.Grid(1);
        int type = (int)a.N(2, 1);
        if (a.Error is not null) return a.Error;
        if (key.IsError) return key;
        if (g.GetLength(0) > 1 && g.GetLength(1) > 1) return Value.Error(Errors.NA);
        int found = Find(g.Cast<Value>().ToArray(), key, Math.Sign(type));
        return found < 0 ? Value.Error(Errors.NA) : Value.Of(found + 1);
    }

    static Value Index(Args a)
    {
        var source = a.Values[0];
        int row = (int)a.N(1), col = (int)a.N(2, 0);
        if (a.Error is not null) return a.Error;
        int rows, cols;
        if (source.Kind == ValueKind.Reference) (rows, cols) = (source.Area.Rows, source.Area.Cols);
        else { var g0 = a.Grid(0); (rows, cols) = (g0.GetLength(0), g0.GetLength(1)); }
        if (rows == 1 && !a.Has(2) && cols > 1) (row, col) = (1, row);
        if (col == 0 && cols == 1) col = 1;
        if (row < 0 || col < 0 || row > rows || col > cols) return Value.Error(Errors.Ref);
        if (source.Kind == ValueKind.Reference)
        {
            var ar = source.Area;
            return Value.OfArea(new RefArea(ar.Sheet,
                row == 0 ? ar.Row1 : ar.Row1 + row - 1, col == 0 ? ar.Col1 : ar.Col1 + col - 1,
                row == 0 ? ar.Row2 : ar.Row1 + row - 1, col == 0 ? ar.Col2 : ar.Col1 + col - 1));
        }
        var g = a.Grid(0);
        if (row == 0 || col == 0) return Value.Error(Errors.Value);
        return g[row - 1, col - 1];
    }

    static Value IfAggregate(Args a, Func<List<double>, Value> result)
    {
        var crit = Criterion(a.Scalar(1));
        var range = a.Grid(0);
        var sumGrid = range;
        if (a.Values.Length > 2)
        {
            var s = a.Values[2];
            // A sum range given as a reference takes the criteria range's shape from its first cell.
            if (s.Kind == ValueKind.Reference)
                s = Value.OfArea(s.Area with { Row2 = s.Area.Row1 + range.GetLength(0) - 1, Col2 = s.Area.Col1 + range.GetLength(1) - 1 });
            sumGrid = new Args(a.Ctx, [s]).Grid(0);
        }
        var list = new List<double>();
        for (int r = 0; r < range.GetLength(0); r++)
            for (int c = 0; c < range.GetLength(1); c++)
            {
                if (!crit(range[r, c]) || r >= sumGrid.GetLength(0) || c >= sumGrid.GetLength(1)) continue;
                var v = sumGrid[r, c];
                if (v.IsError) return v;
                if (v.Kind == ValueKind.Number) list.Add(v.Number);
            }
        return result(list);
    }

    /// <summary>A criterion such as 5, "&gt;5", "&lt;&gt;x" or "a*" as a test of a cell value.</summary>
    public static Func<Value, bool> Criterion(Value criterion, bool wildcards = true)
    {
        string op = "=";
        Value target = criterion;
        if (criterion.Kind == ValueKind.Text)
        {
            var m = Regex.Match(criterion.Text, "^(<=|>=|<>|<|>|=)?(.*)$", RegexOptions.Singleline);
            if (m.Groups[1].Success && m.Groups[1].Length > 0) op = m.Groups[1].Value;
            string rest = m.Groups[2].Value;
            target = InputParser.TryNumber(rest, out double d) ? Value.Of(d)
                : rest.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? Value.True
                : rest.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ? Value.False : Value.Of(rest);
        }
        if (target.Kind == ValueKind.Text && (op == "=" || op == "<>"))
        {
            string t = target.Text;
            if (t.Length == 0) return v => (v.Kind == ValueKind.Blank || (v.Kind == ValueKind.Text && v.Text.Length == 0)) == (op == "=");
            var rx = new Regex("^" + (wildcards ? Wildcard(t) : Regex.Escape(t)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            return v => (v.Kind == ValueKind.Text && rx.IsMatch(v.Text)) == (op == "=");
        }
        return v =>
        {
            bool sameKind = v.Kind == target.Kind;
            if (op == "<>") return !sameKind || Evaluator.Compare(v, target) != 0;
            if (!sameKind) return false;
            int c = Evaluator.Compare(v, target);
            return op switch { "=" => c == 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 };
        };
    }

    /// <summary>A spreadsheet wildcard pattern (* any run, ? one character, ~ escapes the next) as regex text.</summary>
    public static string Wildcard(string pattern)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < pattern.Length; i++)
        {
            char ch = pattern[i];
            if (ch == '~' && i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString()));
            else if (ch == '*') sb.Append(".*");
            else if (ch == '?') sb.Append('.');
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        return sb.ToString();
    }
}
