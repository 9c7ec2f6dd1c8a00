// A stand-in for the native calteto engine: calculation settings, formulas in cells, evaluation and goal seek.
using System.Runtime.InteropServices;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

public static unsafe class FormulaExports
{
    [UnmanagedCallersOnly(EntryPoint = "calteto_calc_mode")]
    public static int CalcMode(long handle, int* result) => Abi.Run(handle, book => *result = book.CalcMode);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_calc_mode")]
    public static int SetCalcMode(long handle, int mode) => Abi.Run(handle, book =>
    {
        book.CalcMode = mode;
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_iterative_calc")]
    public static int SetIterativeCalc(long handle, byte enabled, int maxIter, double maxChange) => Abi.Run(handle, book =>
    {
        book.Iterative = enabled != 0;
        book.MaxIterations = maxIter;
        book.MaxChange = maxChange;
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_date1904")]
    public static int Date1904(long handle, byte* result) => Abi.Run(handle, book => Abi.OutFlag(result, book.Date1904));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_date1904")]
    public static int SetDate1904(long handle, byte on) => Abi.Run(handle, book =>
    {
        book.Date1904 = on != 0;
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_locale")]
    public static int Locale(long handle, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutStr(result, book.Locale));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_locale")]
    public static int SetLocale(long handle, byte* tag, nuint tagLen) => Abi.Run(handle, book =>
    {
        var text = Abi.InStr(tag, tagLen) ?? "";
        if (FormatLocale.Find(text) is null) throw Fail.Api($"unknown locale '{text}'");
        book.Locale = text;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_recalculate")]
    public static int Recalculate(long handle) => Abi.Run(handle, Calc.Recalculate);

    [UnmanagedCallersOnly(EntryPoint = "calteto_recalculate_all")]
    public static int RecalculateAll(long handle) => Abi.Run(handle, Calc.Recalculate);

    [UnmanagedCallersOnly(EntryPoint = "calteto_evaluate")]
    public static int Evaluate(long handle, byte* formula, nuint formulaLen, int sheet, CaltetoBuf* result) => Abi.Run(handle, book =>
        Abi.OutValues(result, [Calc.Evaluate(book, Abi.InStr(formula, formulaLen) ?? "", sheet)]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_goal_seek")]
    public static int GoalSeek(long handle, int tSheet, int tRow, int tCol, double target, int cSheet, int cRow, int cCol, double* result)
        => Abi.Run(handle, book => *result = Calc.GoalSeek(book, tSheet, tRow, tCol, target, cSheet, cRow, cCol));

    /// <summary>Formula text without its leading '=', failing with status 2 when it does not parse.</summary>
    internal static string Source(string? text)
    {
        var formula = (text ?? "").StartsWith('=') ? text![1..] : text ?? "";
        Calc.Parse(formula);
        return formula;
    }

    internal static void Put(Sheet sheet, int row, int col, string formula)
    {
        sheet.BreakArray(row, col);
        sheet.Touch(row, col).Formula = formula;
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_formulas")]
    public static int SetFormulas(long handle, int sheet, int r1, int c1, int r2, int c2, byte* formulas, nuint formulasLen) => Abi.Run(handle, sheet, (book, s) =>
    {
        int n = ValueExports.Area(r1, c1, r2, c2), width = c2 - c1 + 1;
        var items = Abi.InStrings(formulas, formulasLen);
        if (items.Length != n) throw Fail.Api($"{items.Length} formulas for {n} cells");
        var sources = items.Select(f => f is null ? null : Source(f)).ToArray();
        for (int i = 0; i < n; i++)
            if (sources[i] is { } f) Put(s, r1 + i / width, c1 + i % width, f);
        Calc.Changed(book);
    });

    /// <summary>Fills the range like a fill from its first cell: relative references move with each cell.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_fill_formula")]
    public static int FillFormula(long handle, int sheet, int r1, int c1, int r2, int c2, byte* formula, nuint formulaLen) => Abi.Run(handle, sheet, (book, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        var source = Source(Abi.InStr(formula, formulaLen));
        for (int r = r1; r <= r2; r++)
            for (int c = c1; c <= c2; c++) Put(s, r, c, FormulaText.TranslateReferences(source, r - r1, c - c1));
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_range_formulas")]
    public static int RangeFormulas(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var items = new string?[ValueExports.Area(r1, c1, r2, c2)];
        foreach (var (r, c, cell) in s.CellsIn(r1, c1, r2, c2)) items[(r - r1) * (c2 - c1 + 1) + c - c1] = cell.Formula;
        Abi.OutStrings(result, items);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_array_formula")]
    public static int SetArrayFormula(long handle, int sheet, int r1, int c1, int r2, int c2, byte* formula, nuint formulaLen) => Abi.Run(handle, sheet, (book, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        var source = Source(Abi.InStr(formula, formulaLen));
        for (int r = r1; r <= r2; r++)
            for (int c = c1; c <= c2; c++) Put(s, r, c, source);
        s.ArrayGroups.Add(new ArrayGroup { R1 = r1, C1 = c1, R2 = r2, C2 = c2 });
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_range_array_formula_refs")]
    public static int RangeArrayFormulaRefs(long handle, int sheet, int r1, int c1, int r2, int c2, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var items = new string?[ValueExports.Area(r1, c1, r2, c2)];
        for (int i = 0; i < items.Length; i++)
            if (s.GroupAt(r1 + i / (c2 - c1 + 1), c1 + i % (c2 - c1 + 1)) is { } g) items[i] = A1.Range(g.R1, g.C1, g.R2, g.C2);
        Abi.OutStrings(result, items);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_spill_range")]
    public static int SpillRange(long handle, int sheet, int row, int col, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
        Abi.OutInts(result, s.GroupAt(row, col) is { } g ? [g.R1, g.C1, g.R2, g.C2] : []));

    static void OutCells(CaltetoBuf* result, List<(int Sheet, int Row, int Col)> cells) =>
        Abi.OutInts(result, cells.SelectMany(t => new[] { t.Sheet, t.Row, t.Col }).ToArray());

    [UnmanagedCallersOnly(EntryPoint = "calteto_cell_precedents")]
    public static int CellPrecedents(long handle, int sheet, int row, int col, CaltetoBuf* result)
        => Abi.Run(handle, book => OutCells(result, Calc.Precedents(book, sheet, row, col)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_cell_dependents")]
    public static int CellDependents(long handle, int sheet, int row, int col, CaltetoBuf* result)
        => Abi.Run(handle, book => OutCells(result, Calc.Dependents(book, sheet, row, col, false)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_cell_all_dependents")]
    public static int CellAllDependents(long handle, int sheet, int row, int col, CaltetoBuf* result)
        => Abi.Run(handle, book => OutCells(result, Calc.Dependents(book, sheet, row, col, true)));
}
