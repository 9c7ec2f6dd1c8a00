using System.Text;
using Calteto.Sheets.Internal;
using static Calteto.Sheets.Internal.Json;

namespace Calteto.Sheets.Content;

/// <summary>
/// Data validation on a range: the dropdown list, the typed comparisons and
/// the input and error prompts that reach Excel's dialog.
/// </summary>
public sealed record Validation
{
    /// <summary>Creates a validation of the given kind.</summary>
    public Validation(ValidationType type)
    {
        Type = type;
    }

    /// <summary>What kind of thing may be entered.</summary>
    public ValidationType Type { get; init; }

    /// <summary>The comparison, for the typed kinds.</summary>
    public ComparisonOperator Operator { get; init; }

    /// <summary>
    /// The first formula: for a list, a comma separated list or a range; for a
    /// typed comparison, the minimum or target. Make a list with <see cref="List"/>.
    /// </summary>
    public string? Formula1 { get; init; }

    /// <summary>The second formula, for the between comparisons.</summary>
    public string? Formula2 { get; init; }

    /// <summary>Whether an empty entry is always accepted.</summary>
    public bool AllowBlank { get; init; } = true;

    /// <summary>Whether a list shows its dropdown arrow.</summary>
    public bool ShowDropdown { get; init; } = true;

    /// <summary>What the error alert looks like.</summary>
    public ValidationErrorStyle ErrorStyle { get; init; } = ValidationErrorStyle.Stop;

    /// <summary>The error alert title.</summary>
    public string? ErrorTitle { get; init; }

    /// <summary>The error alert text.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Whether the error alert is shown at all.</summary>
    public bool ShowErrorMessage { get; init; } = true;

    /// <summary>The input prompt title.</summary>
    public string? InputTitle { get; init; }

    /// <summary>The input prompt text.</summary>
    public string? InputMessage { get; init; }

    /// <summary>Whether the input prompt is shown.</summary>
    public bool ShowInputMessage { get; init; } = true;

    /// <summary>
    /// A dropdown list of fixed values.
    /// </summary>
    /// <param name="values">The values, plain text. They are quoted.</param>
    /// <exception cref="ArgumentException"><paramref name="values"/> is empty, holds a
    /// null, or holds a value with a comma in it, which Excel cannot tell from the
    /// list's own separator.</exception>
    public static Validation List(params string[] values)
    {
        // A call with no arguments gets an empty array, not null, so both cases land here.
        if (values is null || values.Length == 0)
            throw new ArgumentException("a list validation needs at least one value", nameof(values));

        // The whole list is one quoted string literal. For example, List("Yes", "No") gives the
        // formula "Yes,No" with the quotes included.
        var formula = new StringBuilder("\"");
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            if (value is null)
                throw new ArgumentException($"list value {i} is null", nameof(values));
            // Excel splits a literal list on every comma and has no escape for one, so such a
            // value would show as two entries.
            if (value.Contains(','))
                throw new ArgumentException(
                    $"list value \"{value}\" contains a comma, which separates list values; "
                    + "take the values from a range instead",
                    nameof(values));
            // The comma goes only between values, so there is none before the first or after the
            // last.
            if (i > 0)
                formula.Append(',');
            // An embedded quote is doubled so it cannot end the literal early. For example,
            // List("5\" pipe", "x") gives "5"" pipe,x".
            formula.Append(value.Replace("\"", "\"\""));
        }
        formula.Append('"');
        return new Validation(ValidationType.List) { Formula1 = formula.ToString() };
    }

    /// <summary>A whole number under a comparison.</summary>
    public static Validation WholeNumber(ComparisonOperator op, string formula1, string? formula2 = null)
        => Compared(ValidationType.WholeNumber, op, formula1, formula2);

    /// <summary>A decimal number under a comparison.</summary>
    public static Validation Decimal(ComparisonOperator op, string formula1, string? formula2 = null)
        => Compared(ValidationType.Decimal, op, formula1, formula2);

    /// <summary>A date under a comparison.</summary>
    public static Validation Date(ComparisonOperator op, string formula1, string? formula2 = null)
        => Compared(ValidationType.Date, op, formula1, formula2);

    /// <summary>A time of day under a comparison.</summary>
    public static Validation Time(ComparisonOperator op, string formula1, string? formula2 = null)
        => Compared(ValidationType.Time, op, formula1, formula2);

    /// <summary>A text length under a comparison.</summary>
    public static Validation TextLength(ComparisonOperator op, string formula1, string? formula2 = null)
        => Compared(ValidationType.TextLength, op, formula1, formula2);

    /// <summary>
    /// Whatever a formula says is true. Write the formula without the leading
    /// equal sign: <c>MOD(A1,2)=0</c>.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="formula"/> is null or
    /// empty.</exception>
    public static Validation Custom(string formula)
    {
        // Custom rules have no operator, so Operator keeps its default value.
        ArgumentException.ThrowIfNullOrEmpty(formula);
        return new Validation(ValidationType.Custom) { Formula1 = formula };
    }

    /// <summary>
    /// Only Between and NotBetween require the second formula. For other operators, formula2 is
    /// still stored as given.
    /// </summary>
    private static Validation Compared(ValidationType type, ComparisonOperator op, string formula1, string? formula2)
    {
        ArgumentException.ThrowIfNullOrEmpty(formula1);
        if (op is (ComparisonOperator.Between or ComparisonOperator.NotBetween)
            && string.IsNullOrEmpty(formula2))
        {
            throw new ArgumentException($"{op} needs a second formula", nameof(formula2));
        }
        return new Validation(type) { Operator = op, Formula1 = formula1, Formula2 = formula2 };
    }

    /// <summary>
    /// Every enum member maps to a fixed stored name. A value cast from an undefined number throws
    /// here rather than being written. Operator is written for every type, and null formulas and
    /// texts go out as null entries.
    /// </summary>
    internal Dictionary<string, object?> ToMap() => new()
    {
        ["type"] = Type switch
        {
            ValidationType.WholeNumber => "whole",
            ValidationType.Decimal => "decimal",
            ValidationType.List => "list",
            ValidationType.Date => "date",
            ValidationType.Time => "time",
            ValidationType.TextLength => "textLength",
            ValidationType.Custom => "custom",
            ValidationType.Any => "none",
            _ => throw new ArgumentOutOfRangeException(nameof(Type), Type, "unknown validation type"),
        },
        ["operator"] = Operator switch
        {
            ComparisonOperator.NotBetween => "notBetween",
            ComparisonOperator.Equal => "equal",
            ComparisonOperator.NotEqual => "notEqual",
            ComparisonOperator.GreaterThan => "greaterThan",
            ComparisonOperator.LessThan => "lessThan",
            ComparisonOperator.GreaterThanOrEqual => "greaterThanOrEqual",
            ComparisonOperator.LessThanOrEqual => "lessThanOrEqual",
            ComparisonOperator.Between => "between",
            _ => throw new ArgumentOutOfRangeException(nameof(Operator), Operator, "unknown comparison"),
        },
        ["formula1"] = Formula1,
        ["formula2"] = Formula2,
        ["allowBlank"] = AllowBlank,
        ["showDropdown"] = ShowDropdown,
        ["errorStyle"] = ErrorStyle switch
        {
            ValidationErrorStyle.Warning => "warning",
            ValidationErrorStyle.Information => "information",
            ValidationErrorStyle.Stop => "stop",
            _ => throw new ArgumentOutOfRangeException(nameof(ErrorStyle), ErrorStyle, "unknown error style"),
        },
        ["errorTitle"] = ErrorTitle,
        ["errorMessage"] = ErrorMessage,
        ["showErrorMessage"] = ShowErrorMessage,
        ["inputTitle"] = InputTitle,
        ["inputMessage"] = InputMessage,
        ["showInputMessage"] = ShowInputMessage,
    };

    // A shape this build does not know decodes as a check nothing enforces.
    internal static Validation FromMap(IReadOnlyDictionary<string, object?> m)
    {
        var type = Str(m, "type") switch
        {
            "whole" => ValidationType.WholeNumber,
            "decimal" => ValidationType.Decimal,
            "list" => ValidationType.List,
            "date" => ValidationType.Date,
            "time" => ValidationType.Time,
            "textLength" => ValidationType.TextLength,
            "custom" => ValidationType.Custom,
            _ => ValidationType.Any,
        };
        // Each absent or unknown name falls back to a fixed choice. The operator falls back to
        // Between and the error style to Stop, which matches the property default.
        return new Validation(type)
        {
            Operator = Str(m, "operator") switch
            {
                "notBetween" => ComparisonOperator.NotBetween,
                "equal" => ComparisonOperator.Equal,
                "notEqual" => ComparisonOperator.NotEqual,
                "greaterThan" => ComparisonOperator.GreaterThan,
                "lessThan" => ComparisonOperator.LessThan,
                "greaterThanOrEqual" => ComparisonOperator.GreaterThanOrEqual,
                "lessThanOrEqual" => ComparisonOperator.LessThanOrEqual,
                _ => ComparisonOperator.Between,
            },
            Formula1 = Text(m, "formula1"),
            Formula2 = Text(m, "formula2"),
            AllowBlank = IsTrue(m, "allowBlank"),
            ShowDropdown = Str(m, "type") != "list" || IsTrue(m, "showDropdown"),
            ErrorStyle = Str(m, "errorStyle") switch
            {
                "warning" => ValidationErrorStyle.Warning,
                "information" => ValidationErrorStyle.Information,
                _ => ValidationErrorStyle.Stop,
            },
            ErrorTitle = Text(m, "errorTitle"),
            ErrorMessage = Text(m, "errorMessage"),
            ShowErrorMessage = IsTrue(m, "showErrorMessage"),
            InputTitle = Text(m, "inputTitle"),
            InputMessage = Text(m, "inputMessage"),
            ShowInputMessage = IsTrue(m, "showInputMessage"),
        };
    }

    /// <summary>
    /// An empty stored text reads back as null, so a title written as an empty string does not
    /// survive a round trip as empty.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, object?> m, string key)
    {
        var value = Str(m, key);
        return value is { Length: > 0 } ? value : null;
    }
}
