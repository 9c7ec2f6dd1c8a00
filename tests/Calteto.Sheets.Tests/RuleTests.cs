/*
 * Covers cell formatting rules kept by the workbook: rich text runs in one cell, a sheet's
 * conditional formats and its data validations. Each collection is filled, its stored ranges are
 * checked as zero-based bounds, and then it is emptied by index and by Clear, with index checks on
 * the way.
 */
using Calteto.Sheets.Content;
using Calteto.Sheets.Style;
using static Calteto.Sheets.Tests.WorkbookFileTests;

namespace Calteto.Sheets.Tests;

/// <summary>Rich text, conditional formats and data validation (J15, J29, J45).</summary>
public class RuleTests
{
    [Fact]
    public void RichTextInACell()
    {
        using var workbook = new Workbook();
        var cell = workbook.Sheets[0][0, 0];
        var rich = new RichText(new TextRun("Bold ") { Bold = true, Color = Color.FromTheme(5, 0.4) },
            new TextRun("x") { FontName = "Arial", FontSize = 9, Script = FontVertical.Superscript });
        // The cell's plain value is the joined run text, "Bold " + "x". Writing a plain value
        // afterwards drops the rich text.
        cell.RichText = rich;
        Assert.Equal(rich, cell.RichText);
        Assert.Equal(CellValue.Of("Bold x"), cell.Value);
        cell.Value = "plain";
        Assert.Null(cell.RichText);
        // A RichText needs at least one run, and assigning null is refused.
        Assert.Throws<ArgumentException>(() => new RichText());
        Assert.Throws<ArgumentNullException>(() => cell.RichText = null);
    }

    [Fact]
    public void ConditionalFormats()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        var formats = sheet.ConditionalFormats;
        var highlight = new CellValueRule(ComparisonOperator.Between, "1", "5")
        {
            Style = new ConditionalStyle { FillColor = Color.FromRgb(255, 199, 206), Bold = true },
            Priority = 2,
        };
        var scale = ColorScaleRule.ThreeColor(Color.FromRgb(248, 105, 107), Color.FromTheme(4), Color.FromRgb(99, 190, 123));
        formats.Add("A1:A10", highlight);
        // One rule can cover several ranges, and each is stored as its own entry: C1:C5 as
        // (0,2,4,2) and E2:F3 as (1,4,2,5).
        formats.Add([sheet["C1:C5"], sheet["E2:F3"]], scale);
        formats.Add(sheet["B1"], new IconSetRule(IconSetType.ThreeArrows) { Reverse = true });
        Assert.Equal(3, formats.Count);
        // Priority 2 does not move the first rule: entries here stay in the order they were added.
        Assert.Equal(highlight, formats[0].Rule);
        Assert.Equal(scale, formats[1].Rule);
        Assert.Equal([(0, 2, 4, 2), (1, 4, 2, 5)], formats[1].Ranges.Select(Bounds));
        // Removal shifts the later entries down, so index 2 is past the two that remain.
        formats.RemoveAt(0);
        Assert.Equal(scale, formats[0].Rule);
        Assert.Throws<ArgumentOutOfRangeException>(() => formats.RemoveAt(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => formats[2]);
        formats.Clear();
        Assert.Empty(formats);
        // Between needs two operands, and a colour scale needs more than one point.
        Assert.Throws<ArgumentException>(() => new CellValueRule(ComparisonOperator.Between, "1"));
        Assert.Throws<ArgumentException>(() => new ColorScaleRule([new ColorScalePoint(ConditionalThreshold.Min, Color.Black)]));
    }

    [Fact]
    public void DataValidation()
    {
        using var workbook = new Workbook();
        var sheet = workbook.Sheets[0];
        // Rules are records, so with copies the list rule and adds the input prompt texts.
        var list = Validation.List("Yes", "No") with { InputTitle = "Pick", InputMessage = "Yes or no" };
        var whole = Validation.WholeNumber(ComparisonOperator.Between, "0", "150") with
        {
            ErrorStyle = ValidationErrorStyle.Warning, ErrorTitle = "Age", ErrorMessage = "0 to 150",
        };
        sheet.Validations.Add([sheet["A1:A5"], sheet["C1:C5"]], list);
        sheet.Validations.Add("B2:B10", whole);
        Assert.Equal(2, sheet.Validations.Count);
        Assert.Equal(list, sheet.Validations[0].Rule);
        Assert.Equal([(0, 0, 4, 0), (0, 2, 4, 2)], sheet.Validations[0].Ranges.Select(Bounds));
        Assert.Equal((whole, (1, 1, 9, 1)), (sheet.Validations[1].Rule, Bounds(sheet.Validations[1].Range)));
        sheet.Validations.RemoveAt(0);
        Assert.Equal(whole, sheet.Validations.Single().Rule);
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.Validations.RemoveAt(1));
        sheet.Validations.Clear();
        Assert.Empty(sheet.Validations);
        // A list item containing a comma is refused, and a Between rule needs both bounds.
        Assert.Throws<ArgumentException>(() => Validation.List("a,b"));
        Assert.Throws<ArgumentException>(() => Validation.WholeNumber(ComparisonOperator.Between, "1"));
    }
}
