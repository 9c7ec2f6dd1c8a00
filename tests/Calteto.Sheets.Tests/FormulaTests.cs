/*
 * Tests formula entry and calculation. It covers saving values only, automatic and manual
 * recalculation, array formulas and spill ranges, errors as values, localized and R1C1 formulas,
 * and precedents and dependents. It also covers user functions, the built-in catalogue, goal seek,
 * scenarios and defined names. Each test starts from Book, which puts 1, 2 and 3 in A1:A3, so
 * every expected result can be traced by hand.
 */
using Calteto.Sheets.Calc;
using Calteto.Sheets.IO;

namespace Calteto.Sheets.Tests;

/// <summary>Formulas, calculation, names, user functions and what-if (J05, J19-J25) on the stand-in engine.</summary>
public class FormulaTests
{
    private static Workbook Book(out Sheet sheet)
    {
        var workbook = new Workbook();
        sheet = workbook.Sheets[0];
        sheet["A1:A3"].SetValues(new CellValue[,] { { 1 }, { 2 }, { 3 } });
        return workbook;
    }

    [Fact]
    public void SaveOptionsKeepLastValues()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("calteto-").FullName, "values.xlsx");
        using (var workbook = Book(out var sheet))
        {
            // B1 evaluates to (1+2+3)*2 = 12. ValuesOnly saves that value without the formula and
            // saves the C1:C2 array as plain values, so C1 has no spill range after reopening.
            sheet[0, 1].Formula = "SUM(A1:A3)*2";
            sheet["C1:C2"].SetArrayFormula("A1:A2");
            workbook.Save(path, new SaveOptions { FormulaPolicy = FormulaPolicy.ValuesOnly });
            // The Keep policy is rejected for a CSV target.
            Assert.Throws<ArgumentException>(() => workbook.Save(path + ".csv", new SaveOptions { FormulaPolicy = FormulaPolicy.Keep }));
        }
        using var reopened = Workbook.Open(path);
        Assert.Null(reopened.Sheets[0][0, 1].Formula);
        Assert.Equal(CellValue.Of(12), reopened.Sheets[0][0, 1].Value);
        Assert.Null(reopened.Sheets[0]["C1"].SpillRange());
    }

    [Fact]
    public void FormulasCalculateAndEvaluate()
    {
        using var workbook = Book(out var sheet);
        // The formula is written for B1 and shifted for each row, so B3 gets A3*10.
        sheet["B1:B3"].SetFormula("A1*10");
        Assert.Equal("A3*10", sheet[2, 1].Formula);
        // A leading = is dropped. C1 = 10+20+30 = 60, and C2 gives big.
        sheet["C1:C2"].SetFormulas(new[,] { { "=SUM(B1:B3)" }, { "IF(C1>50,\"big\",\"small\")" } });
        Assert.Equal(new[,] { { "SUM(B1:B3)" }, { "IF(C1>50,\"big\",\"small\")" } }, sheet["C1:C2"].GetFormulas());
        Assert.Equal(CellValue.Of(60), sheet[0, 2].Value);
        Assert.Equal(CellValue.Of("big"), sheet[1, 2].Value);

        // In manual mode the change to A1 is not calculated until Recalculate. Then B1 = 1000 and
        // C1 = 1000+20+30 = 1050, and the mode stays manual.
        workbook.CalcMode = CalcMode.Manual;
        sheet[0, 0].Value = 100;
        Assert.Equal(CellValue.Of(60), sheet[0, 2].Value);
        workbook.Recalculate();
        Assert.Equal(CellValue.Of(1050), sheet[0, 2].Value);
        Assert.Equal(CalcMode.Manual, workbook.CalcMode);

        // SEQUENCE(3) times A1:A3 gives 1*100, 2*2 and 3*3, so D3 = 9. Every cell of the block
        // reports D1:D3 as its array.
        sheet["D1:D3"].SetArrayFormula("SEQUENCE(3)*A1:A3");
        workbook.RecalculateDirty();
        Assert.Equal(CellValue.Of(9), sheet[2, 3].Value);
        Assert.Equal("D1:D3", sheet["D2:D3"].GetArrayFormulaRefs()[1, 0]);
        Assert.Equal("D1:D3", sheet["D2"].SpillRange());
        Assert.Null(sheet["A1"].SpillRange());
        // Writing into D1 breaks the array: D2 keeps 4 as a plain value and no longer has a spill
        // range.
        sheet[0, 3].Value = 0;
        workbook.Recalculate();
        Assert.Equal((null, CellValue.Of(4)), (sheet["D2"].SpillRange(), sheet[1, 3].Value));

        // A1 is now 100, so the sum is 100+2+3 = 105.
        Assert.Equal(CellValue.Of(105), workbook.Evaluate("=SUM(A1:A3)"));
        Assert.Equal(CellValue.Of("xy"), sheet.Evaluate("\"x\"&LOWER(\"Y\")"));
        workbook.SetIterativeCalculation(true, 10, 0.01);
        // A maximum of zero iterations is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => workbook.SetIterativeCalculation(true, 0));
    }

    [Fact]
    public void FormulaErrorsBecomeValues()
    {
        using var workbook = Book(out var sheet);
        // Syntax errors throw, while errors that arise during evaluation come back as error
        // values.
        Assert.Throws<CaltetoFormulaException>(() => sheet[0, 1].Formula = "SUM(A1");
        Assert.Throws<CaltetoFormulaException>(() => workbook.Evaluate("1+"));
        Assert.Equal(CellValue.OfError(CellError.DivideByZero), workbook.Evaluate("A1/0"));
        Assert.Equal(CellValue.OfError(CellError.Name), workbook.Evaluate("NOSUCHFUNCTION(1)"));
        // B1 and C1 refer to each other, and recalculation still leaves a number in B1 rather than
        // throwing.
        sheet[0, 1].Formula = "C1+1";
        sheet[0, 2].Formula = "B1+1";
        workbook.Recalculate();
        Assert.IsType<CellValue.Number>(sheet[0, 1].Value);
    }

    [Fact]
    public void LocalizedFormulasAndReferenceStyles()
    {
        using var workbook = Book(out var sheet);
        // German names with ; separators and a decimal comma become SUM(A1,A2)+IF(TRUE,0.5,0), so
        // B1 = 1+2+0.5 = 3.5. The same formula is written back in French, and an unknown culture
        // throws.
        sheet[0, 1].SetLocalizedFormula("=SUMME(A1;A2)+WENN(WAHR;0,5;0)", "de-DE");
        Assert.Equal("SUM(A1,A2)+IF(TRUE,0.5,0)", sheet[0, 1].Formula);
        Assert.Equal(CellValue.Of(3.5), sheet[0, 1].Value);
        Assert.Equal("SOMME(A1;A2)+SI(VRAI;0,5;0)", sheet[0, 1].GetLocalizedFormula("fr-FR"));
        Assert.Throws<CaltetoException>(() => sheet[0, 1].GetLocalizedFormula("xx-XX"));
        // The base cell at row 1, column 1 is B2. So A1 becomes R[-1]C[-1], B2 becomes RC and the
        // absolute $A$1 becomes R1C1.
        Assert.Equal("SUM(R[-1]C[-1]:RC,R1C1)", workbook.FormulaToR1C1("SUM(A1:B2,$A$1)", 1, 1));
        Assert.Equal("SUM(A1:B2,$A$1)", workbook.FormulaToA1("SUM(R[-1]C[-1]:RC,R1C1)", 1, 1));
        // Row 1048576 lies past the last zero-based row.
        Assert.Throws<ArgumentOutOfRangeException>(() => workbook.FormulaToR1C1("A1", 1048576, 0));
        workbook.Locale = "de-DE";
        Assert.Equal("de-DE", workbook.Locale);
    }

    [Fact]
    public void PrecedentsAndDependents()
    {
        using var workbook = Book(out var sheet);
        var other = workbook.Sheets.Add("Other");
        // A1 feeds B1, which feeds Other!A1, so A1 has two dependents in all. A3 has none, because
        // the SUM stops at A2.
        sheet[0, 1].Formula = "SUM(A1:A2)";
        other[0, 0].Formula = "Sheet1!B1*2";
        Assert.Equal(["A1", "A2"], sheet[0, 1].Precedents.Select(c => c.Address));
        Assert.Equal("Other!A1", sheet[0, 1].Dependents.Single() is var d ? d.Sheet.Name + "!" + d.Address : null);
        Assert.Equal(2, sheet[0, 0].AllDependents.Count);
        Assert.Empty(sheet[2, 0].Dependents);
    }

    [Fact]
    public void UserFunctionsOfBothTiers()
    {
        using var workbook = Book(out var sheet);
        // TWICE(A1:A3) = (1+2+3)*2 = 12. Function names match without regard to case, and an empty
        // name is rejected.
        workbook.Functions.RegisterNumeric("twice", args => args.Sum() * 2);
        workbook.Functions.Register("Greet", args => CellValue.Of("hi " + ((CellValue.Text)args[0]).Value));
        sheet[0, 1].Formula = "TWICE(A1:A3)";
        Assert.Equal(CellValue.Of(12), sheet[0, 1].Value);
        Assert.Equal(CellValue.Of("hi you"), workbook.Evaluate("greet(\"you\")"));
        Assert.True(workbook.Functions.Contains("TWICE"));
        Assert.Throws<ArgumentException>(() => workbook.Functions.RegisterNumeric("", _ => 0));
    }

    [Fact]
    public void BuiltInCatalogue()
    {
        // Lookups in the catalogue ignore case.
        Assert.True(Formula.BuiltInFunctions.Contains("vlookup"));
        Assert.False(Formula.BuiltInFunctions.Contains("NOSUCH"));
        Assert.Equal(Formula.BuiltInFunctions.Count, Formula.BuiltInFunctions.Names.Count);
        Assert.Contains("SUM", Formula.BuiltInFunctions.Names);
    }

    [Fact]
    public void GoalSeekAndScenarios()
    {
        using var workbook = Book(out var sheet);
        sheet[0, 1].Formula = "A1*A1+A2";
        // Solving A1*A1+2 = 11 by changing A1 gives 3, to six decimals.
        Assert.Equal(3, workbook.GoalSeek(sheet[0, 1], 11, sheet[0, 0]), 6);
        Assert.Equal(11, sheet[0, 1].GetValue<double>(), 6);
        // Add returns the scenario's index. Showing it sets A1 = 1 and A2 = 5, so B1 = 1+5 = 6.
        Assert.Equal(0, sheet.Scenarios.Add("low", ["A1", "A2"], ["1", "5"]));
        Assert.True(sheet.Scenarios.Show(0));
        Assert.Equal(CellValue.Of(6), sheet[0, 1].Value);
        Assert.Equal("low", sheet.Scenarios[0]);
        // Show returns false for an index that has no scenario, and a value that is not a valid
        // formula is rejected.
        Assert.False(sheet.Scenarios.Show(3));
        Assert.Throws<CaltetoFormulaException>(() => sheet.Scenarios.Add("bad", ["A1"], ["=1+"]));
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.Scenarios[1]);
    }

    [Fact]
    public void NamedRangesInFormulas()
    {
        using var workbook = Book(out var sheet);
        workbook.Names.Add("Inputs", "Sheet1!$A$1:$A$3");
        // Rate is scoped to the first sheet, so its SheetScope is 0. B1 = (1+2+3)*2 = 12.
        workbook.Names.Add("Rate", "Sheet1!$A$2", sheet);
        sheet[0, 1].Formula = "SUM(Inputs)*Rate";
        Assert.Equal(CellValue.Of(12), sheet[0, 1].Value);
        Assert.Equal(0, workbook.Names["rate"].SheetScope);
        Assert.Equal(3, workbook.Names["Inputs"].AsRange().RowCount);
        // Removing Rate leaves B1 with a Name error. A1 cannot be used as a name because it reads
        // as a cell.
        Assert.True(workbook.Names.Remove("Rate"));
        Assert.Equal(CellValue.OfError(CellError.Name), sheet[0, 1].Value);
        Assert.Throws<CaltetoException>(() => workbook.Names.Add("A1", "Sheet1!$A$1"));
    }
}
