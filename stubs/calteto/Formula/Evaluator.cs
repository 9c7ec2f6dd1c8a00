// A stand-in for the native calteto engine: evaluates a parsed formula against a host that supplies cells, names and user functions.
namespace Calteto.Engine.Formulas;

/// <summary>What the evaluator needs from a workbook.</summary>
public interface IFormulaHost
{
    /// <summary>Tab index of a sheet by name (case-insensitive), or -1.</summary>
    int FindSheet(string name);
    /// <summary>The value of a cell; a formula cell is calculated first when needed.</summary>
    Value Cell(int sheet, int row, int col);
    /// <summary>Rows and columns in use on a sheet (exclusive bounds); whole rows and columns are clipped to it.</summary>
    (int Rows, int Cols) Extent(int sheet);
    /// <summary>The formula of a defined name visible from a sheet (sheet scope first, then workbook), or null.</summary>
    string? NameFormula(string name, int sheet);
    bool Date1904 { get; }
    bool IsUserFunction(string name);
    Value CallUserFunction(string name, Value[] args);
}

/// <summary>Where a formula is being evaluated.</summary>
public sealed class Context(IFormulaHost host, int sheet, int row, int col)
{
    public IFormulaHost Host { get; } = host;
    public int Sheet { get; } = sheet;
    public int Row { get; } = row;
    public int Col { get; } = col;
    internal int Depth;
}

public static class Evaluator
{
    /// <summary>Parses and evaluates canonical formula text; the result is a scalar or an array, never a reference.</summary>
    public static Value Evaluate(string formula, Context ctx) => Deref(ctx, Eval(Parser.Parse(formula), ctx));

    public static Value Eval(Node node, Context ctx)
    {
        switch (node)
        {
            case Literal l: return l.Value;
            case Missing: return Value.Blank;
            case RefNode r: return Resolve(ctx, r.Reference);
            case NameNode n: return Name(ctx, n);
            case Unary u:
            {
                var v = Deref(ctx, Eval(u.Operand, ctx));
                if (u.Op == '+') return v;
                return Map(v, x => Num(x, out double d, out var e) ? Value.Of(u.Op == '-' ? -d : d / 100) : e);
            }
            case Binary b:
            {
                var left = Deref(ctx, Eval(b.Left, ctx));
                var right = Deref(ctx, Eval(b.Right, ctx));
                return Lift(left, right, (x, y) => Operate(b.Op, x, y));
            }
            case Call c: return Functions.Call(ctx, c);
        }
        return Value.Error(Errors.Value);
    }

    static Value Resolve(Context ctx, Reference r)
    {
        int sheet = r.Sheet is null ? ctx.Sheet : ctx.Host.FindSheet(r.Sheet);
        if (sheet < 0) return Value.Error(Errors.Ref);
        var (r1, c1, r2, c2) = r.Bounds;
        return Value.OfArea(new RefArea(sheet, r1, c1, r2, c2));
    }

    static Value Name(Context ctx, NameNode n)
    {
        int scope = ctx.Sheet;
        if (n.Sheet is not null && (scope = ctx.Host.FindSheet(n.Sheet)) < 0) return Value.Error(Errors.Ref);
        string? formula = ctx.Host.NameFormula(n.Name, scope);
        if (formula is null || ctx.Depth > 32) return Value.Error(Errors.Name);
        Node body;
        try { body = Parser.Parse(formula); }
        catch (FormulaSyntaxException) { return Value.Error(Errors.Name); }
        ctx.Depth++;
        try { return Eval(body, ctx); }
        finally { ctx.Depth--; }
    }

    /// <summary>Clips whole rows or columns to the sheet's used extent.</summary>
    public static RefArea Clip(Context ctx, RefArea a)
    {
        if (a.Row2 < Reference.MaxRow && a.Col2 < Reference.MaxCol) return a;
        var (rows, cols) = ctx.Host.Extent(a.Sheet);
        int r2 = a.Row2 == Reference.MaxRow ? Math.Max(a.Row1, Math.Min(a.Row2, rows - 1)) : a.Row2;
        int c2 = a.Col2 == Reference.MaxCol ? Math.Max(a.Col1, Math.Min(a.Col2, cols - 1)) : a.Col2;
        return a with { Row2 = r2, Col2 = c2 };
    }

    /// <summary>A reference becomes its cell's value or an array of its cells' values.</summary>
    public static Value Deref(Context ctx, Value v)
    {
        if (v.Kind != ValueKind.Reference) return v;
        var a = Clip(ctx, v.Area);
        if (a.Rows == 1 && a.Cols == 1) return ctx.Host.Cell(a.Sheet, a.Row1, a.Col1);
        var arr = new Value[a.Rows, a.Cols];
        for (int r = 0; r < a.Rows; r++)
            for (int c = 0; c < a.Cols; c++) arr[r, c] = ctx.Host.Cell(a.Sheet, a.Row1 + r, a.Col1 + c);
        return Value.OfArray(arr);
    }

    /// <summary>One value for a scalar argument: a range meets the formula's row or column, an array gives its first element.</summary>
    public static Value Scalar(Context ctx, Value v)
    {
        if (v.Kind == ValueKind.Reference)
        {
            var a = v.Area;
            if (a.Rows == 1 && a.Cols == 1) return ctx.Host.Cell(a.Sheet, a.Row1, a.Col1);
            if (a.Cols == 1 && ctx.Row >= a.Row1 && ctx.Row <= a.Row2) return ctx.Host.Cell(a.Sheet, ctx.Row, a.Col1);
            if (a.Rows == 1 && ctx.Col >= a.Col1 && ctx.Col <= a.Col2) return ctx.Host.Cell(a.Sheet, a.Row1, ctx.Col);
            return Value.Error(Errors.Value);
        }
        return v.Kind == ValueKind.Array ? v.Array![0, 0] : v;
    }

    public static Value Map(Value v, Func<Value, Value> f)
    {
        if (v.Kind != ValueKind.Array) return f(v);
        var a = v.Array!;
        var res = new Value[a.GetLength(0), a.GetLength(1)];
        for (int r = 0; r < res.GetLength(0); r++)
            for (int c = 0; c < res.GetLength(1); c++) res[r, c] = f(a[r, c]);
        return Value.OfArray(res);
    }

    /// <summary>Applies f element-wise when either side is an array; a single row or column is broadcast.</summary>
    public static Value Lift(Value x, Value y, Func<Value, Value, Value> f)
    {
        if (x.Kind != ValueKind.Array && y.Kind != ValueKind.Array) return f(x, y);
        int rows = Math.Max(Rows(x), Rows(y)), cols = Math.Max(Cols(x), Cols(y));
        var res = new Value[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var a = At(x, r, c);
                var b = At(y, r, c);
                res[r, c] = a is null || b is null ? Value.Error(Errors.NA) : f(a, b);
            }
        return Value.OfArray(res);

        static int Rows(Value v) => v.Kind == ValueKind.Array ? v.Array!.GetLength(0) : 1;
        static int Cols(Value v) => v.Kind == ValueKind.Array ? v.Array!.GetLength(1) : 1;
        static Value? At(Value v, int r, int c)
        {
            if (v.Kind != ValueKind.Array) return v;
            var a = v.Array!;
            int rr = a.GetLength(0) == 1 ? 0 : r, cc = a.GetLength(1) == 1 ? 0 : c;
            return rr < a.GetLength(0) && cc < a.GetLength(1) ? a[rr, cc] : null;
        }
    }

    static Value Operate(string op, Value x, Value y)
    {
        switch (op)
        {
            case "&":
                if (x.IsError) return x;
                if (y.IsError) return y;
                return Value.Of(Text(x) + Text(y));
            case "=" or "<>" or "<" or ">" or "<=" or ">=":
            {
                if (x.IsError) return x;
                if (y.IsError) return y;
                int c = Compare(x, y);
                return Value.Of(op switch { "=" => c == 0, "<>" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 });
            }
        }
        if (!Num(x, out double a, out var ea)) return ea;
        if (!Num(y, out double b, out var eb)) return eb;
        switch (op)
        {
            case "+": return Value.Of(a + b);
            case "-": return Value.Of(a - b);
            case "*": return Value.Of(a * b);
            case "/": return b == 0 ? Value.Error(Errors.Div0) : Value.Of(a / b);
            default: return a == 0 && b <= 0 ? Value.Error(b == 0 ? Errors.Num : Errors.Div0) : Value.Of(Math.Pow(a, b));
        }
    }

    /// <summary>Numbers before text before booleans; text compares without case; a blank takes the other side's kind.</summary>
    public static int Compare(Value x, Value y)
    {
        if (x.Kind == ValueKind.Blank) x = Empty(y);
        if (y.Kind == ValueKind.Blank) y = Empty(x);
        int rx = Rank(x), ry = Rank(y);
        if (rx != ry) return rx.CompareTo(ry);
        if (x.Kind == ValueKind.Text) return Math.Sign(string.Compare(x.Text, y.Text, StringComparison.OrdinalIgnoreCase));
        return x.Number.CompareTo(y.Number);

        static Value Empty(Value other) => other.Kind switch { ValueKind.Text => Value.Empty, ValueKind.Bool => Value.False, _ => Value.Of(0) };
        static int Rank(Value v) => v.Kind switch { ValueKind.Number => 0, ValueKind.Text => 1, ValueKind.Bool => 2, _ => 3 };
    }

    /// <summary>Coerces a scalar to a number (text must read as a number or date); false with the error otherwise.</summary>
    public static bool Num(Value v, out double d, out Value error)
    {
        error = Value.Error(Errors.Value);
        d = 0;
        switch (v.Kind)
        {
            case ValueKind.Number or ValueKind.Bool: d = v.Number; return true;
            case ValueKind.Blank: return true;
            case ValueKind.Text: return InputParser.TryNumber(v.Text, out d);
            case ValueKind.Error: error = v; return false;
            case ValueKind.Array: return Num(v.Array![0, 0], out d, out error);
        }
        return false;
    }

    public static string Text(Value v) => v.Kind switch
    {
        ValueKind.Number => NumberFormat.General(v.Number, NumberFormat.Invariant),
        ValueKind.Array => Text(v.Array![0, 0]),
        _ => v.ToString(),
    };

    public static bool Bool(Value v, out bool b, out Value error)
    {
        error = Value.Error(Errors.Value);
        b = false;
        switch (v.Kind)
        {
            case ValueKind.Number or ValueKind.Bool or ValueKind.Blank: b = v.Number != 0; return true;
            case ValueKind.Text when v.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase): b = true; return true;
            case ValueKind.Text when v.Text.Equals("FALSE", StringComparison.OrdinalIgnoreCase): return true;
            case ValueKind.Error: error = v; return false;
        }
        return false;
    }
}
