// A stand-in for the native calteto engine: formula conversion and localization, number formatting, typed input,
// the built-in catalogue, user-defined functions, defined names and scenarios.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Calteto.Engine.Formulas;

namespace Calteto.Engine;

public static unsafe class FormulaTextExports
{
    /// <summary>Runs a body, turning the formula layer's exceptions into statuses 2 (syntax) and 3 (locale, format code).</summary>
    static int Run(Action body) => Abi.Run(() =>
    {
        try { body(); }
        catch (FormulaSyntaxException e) { throw Fail.Formula(e.Message); }
        catch (UnknownLocaleException e) { throw Fail.Api(e.Message); }
        catch (FormatException e) { throw Fail.Api("bad number format: " + e.Message); }
    });

    static FormatLocale Locale(string? tag) => FormatLocale.Find(tag ?? "") ?? throw new UnknownLocaleException(tag ?? "");

    [UnmanagedCallersOnly(EntryPoint = "calteto_convert_formula")]
    public static int ConvertFormula(byte* formula, nuint formulaLen, int anchorRow, int anchorCol, byte toR1C1, CaltetoBuf* result) => Run(() =>
    {
        var text = Abi.InStr(formula, formulaLen) ?? "";
        Abi.OutStr(result, toR1C1 != 0 ? FormulaText.ToR1C1(text, anchorRow - 1, anchorCol - 1) : FormulaText.ToA1(text, anchorRow - 1, anchorCol - 1));
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_localize_formula")]
    public static int LocalizeFormula(byte* formula, nuint formulaLen, byte* tag, nuint tagLen, byte toCanonical, CaltetoBuf* result) => Run(() =>
        Abi.OutStr(result, FormulaText.Localize(Abi.InStr(formula, formulaLen) ?? "", Abi.InStr(tag, tagLen) ?? "", toCanonical != 0)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_format_number")]
    public static int FormatNumber(double value, byte* code, nuint codeLen, CaltetoBuf* result) => Run(() =>
        Abi.OutStr(result, NumberFormat.Format(value, Abi.InStr(code, codeLen) ?? "General", NumberFormat.Invariant, false)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_format_number_localized")]
    public static int FormatNumberLocalized(double value, byte* code, nuint codeLen, byte* tag, nuint tagLen, CaltetoBuf* result) => Run(() =>
        Abi.OutStr(result, NumberFormat.Format(value, Abi.InStr(code, codeLen) ?? "General", Locale(Abi.InStr(tag, tagLen)), false)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_parse_input")]
    public static int ParseInput(byte* text, nuint textLen, CaltetoBuf* result) => Run(() =>
    {
        var (kind, number, source) = InputParser.Parse(Abi.InStr(text, textLen) ?? "");
        var json = new JsonObject { ["kind"] = kind, ["text"] = source };
        if (number is { } n) json["number"] = n;
        Abi.OutJson(result, json);
    });

    /// <summary>A cell's display text: its value through its style's number format, in the workbook's locale and date system.</summary>
    public static string FormattedText(Book book, Cell? cell)
    {
        var value = cell?.Value ?? Value.Blank;
        string code = Styles.NumberFormat(book, cell?.Style ?? 0);
        try
        {
            return value.Kind switch
            {
                Kind.Number => NumberFormat.Format(value.Num, code, FormatLocale.Find(book.Locale) ?? NumberFormat.Invariant, book.Date1904),
                Kind.Text => NumberFormat.FormatText(value.Str ?? "", code),
                _ => value.Display,
            };
        }
        catch (FormatException)
        {
            return value.Kind == Kind.Number ? NumberFormat.General(value.Num, NumberFormat.Invariant) : value.Display;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_cell_formatted_text")]
    public static int CellFormattedText(long handle, int sheet, int row, int col, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (book, s) => Abi.OutStr(result, FormattedText(book, s.Find(row, col))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_function_count")]
    public static int FunctionCount(int* result) => Run(() => *result = Functions.Names.Length);

    [UnmanagedCallersOnly(EntryPoint = "calteto_function_exists")]
    public static int FunctionExists(byte* name, nuint nameLen, byte* result) => Run(() => Abi.OutFlag(result, Functions.Exists(Abi.InStr(name, nameLen) ?? "")));

    [UnmanagedCallersOnly(EntryPoint = "calteto_function_names")]
    public static int FunctionNames(CaltetoBuf* result) => Run(() => Abi.OutStrings(result, Functions.Names));

    [UnmanagedCallersOnly(EntryPoint = "calteto_udf_install")]
    public static int UdfInstall(long handle, delegate* unmanaged[Cdecl]<IntPtr, long, int, byte*, nuint, byte*, nuint, IntPtr, int> callback, IntPtr userData)
        => Abi.Run(handle, book => Udf.Install(book, callback, userData));

    [UnmanagedCallersOnly(EntryPoint = "calteto_udf_register_name")]
    public static int UdfRegisterName(long handle, byte* name, nuint nameLen, int kind) => Abi.Run(handle, book =>
    {
        Udf.Register(book, Abi.InStr(name, nameLen) ?? "", kind);
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_udf_set_result")]
    public static int UdfSetResult(IntPtr slot, byte* data, nuint len) => Abi.Run(() => Udf.SetResult(slot, data, len));

    [UnmanagedCallersOnly(EntryPoint = "calteto_udf_unregister_names")]
    public static int UdfUnregisterNames(long handle) => Abi.Run(handle, Udf.Unregister);

    // ---------- defined names ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_name")]
    public static int AddName(long handle, byte* name, nuint nameLen, byte* formula, nuint formulaLen, int scope) => Abi.Run(handle, book =>
    {
        var text = Abi.InStr(name, nameLen) ?? "";
        if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^[\p{L}_\\][\p{L}\p{N}_.\\]*$") || Lexer.LooksLikeReference(text)
            || text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            throw Fail.Api($"'{text}' is not a valid name");
        if (scope != -1) book.SheetAt(scope);
        var source = FormulaExports.Source(Abi.InStr(formula, formulaLen));
        book.Names.RemoveAll(n => n.Scope == scope && n.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
        book.Names.Add(new DefinedName { Name = text, Formula = source, Scope = scope });
        Calc.Changed(book);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_name_count")]
    public static int NameCount(long handle, int* result) => Abi.Run(handle, book => *result = book.Names.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_name_at")]
    public static int NameAt(long handle, int index, CaltetoBuf* result) => Abi.Run(handle, book =>
    {
        if (index < 0 || index >= book.Names.Count) throw Fail.Api($"name index {index} is out of range");
        var n = book.Names[index];
        Abi.OutStrings(result, [n.Name, n.Formula, n.Scope < 0 ? "" : n.Scope.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_name")]
    public static int RemoveName(long handle, byte* name, nuint nameLen, byte* result) => Abi.Run(handle, book =>
    {
        var text = Abi.InStr(name, nameLen) ?? "";
        int at = book.Names.FindIndex(n => n.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) book.Names.RemoveAt(at);
        Abi.OutFlag(result, at >= 0);
        if (at >= 0) Calc.Changed(book);
    });

    // ---------- scenarios ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_scenario")]
    public static int AddScenario(long handle, int sheet, byte* name, nuint nameLen, byte* cells, nuint cellsLen, byte* values, nuint valuesLen, int* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var refs = Abi.InStrings(cells, cellsLen).Select(c => c ?? "").ToList();
            var texts = Abi.InStrings(values, valuesLen).Select(v => v ?? "").ToList();
            if (refs.Count != texts.Count) throw Fail.Api($"{refs.Count} cells but {texts.Count} values");
            foreach (var r in refs) Ref.ParseCell(r);
            foreach (var v in texts)
                if (InputParser.Parse(v) is ("FORMULA", _, var f)) Calc.Parse(f);
            s.Scenarios.Add(new Scenario { Name = Abi.InStr(name, nameLen) ?? "", Cells = refs, Values = texts });
            *result = s.Scenarios.Count - 1;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_scenario_count")]
    public static int ScenarioCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Scenarios.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_scenario_name")]
    public static int ScenarioName(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, index >= 0 && index < s.Scenarios.Count ? s.Scenarios[index].Name : null));

    /// <summary>Writes each value as if typed into its cell (numbers, dates, booleans, formulas or text), then recalculates.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_show_scenario")]
    public static int ShowScenario(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (book, s) =>
    {
        bool ok = index >= 0 && index < s.Scenarios.Count;
        if (ok)
        {
            var scenario = s.Scenarios[index];
            for (int i = 0; i < scenario.Cells.Count; i++)
            {
                var (row, col) = Ref.ParseCell(scenario.Cells[i]);
                var (kind, number, text) = InputParser.Parse(scenario.Values[i]);
                if (kind == "FORMULA") { FormulaExports.Put(s, row, col, text); continue; }
                s.SetValue(row, col, kind switch { "BOOL" => Value.Of(number != 0), "TEXT" => Value.Of(text), _ => Value.Of(number!.Value) });
            }
            Calc.Changed(book);
        }
        Abi.OutFlag(result, ok);
    });
}
