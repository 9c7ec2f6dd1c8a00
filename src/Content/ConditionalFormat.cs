/*
 * Conditional-format rules are converted to and from string-keyed maps. Each concrete record's
 * Write sets "type" and its own keys, and ToMap then adds priority and stopIfTrue. FromMap goes
 * the other way: it dispatches on "type", and on "operator" for cell-value maps, to rebuild a
 * record, then copies style, priority and the stop flag on with with-expressions. Highlight rules
 * share a ConditionalStyle that is stored under "style" only when it has entries. Most checks run
 * in Write rather than in constructors, because init setters and with-expressions can change a
 * record after it is built.
 */
using System.Globalization;

using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Content;

/// <summary>A condition that decides how a range looks: a color scale, data bar, icon set, or a number of highlighting rules.</summary>
public abstract record ConditionalFormat {
    /// <summary>The order the rules run in; <c>null</c> puts a new rule first.</summary>
    public int? Priority {
        get;
        init {
            field = value;
        }
    }

    /// <summary>True stops the rules after this one where the condition holds.</summary>
    public bool StopIfTrue {
        get;
        init {
            field = value;
        }
    }

    /// <summary>
    /// Being private protected, the constructor lets only types in this assembly derive a rule
    /// kind.
    /// </summary>
    private protected ConditionalFormat() {
    }

    internal abstract void Write(Dictionary<string, object?> m);

    /// <summary>
    /// Write runs first, so a subtype's checks throw before priority is examined. A null priority
    /// leaves the key out, while stopIfTrue is always written, even when false.
    /// </summary>
    internal Dictionary<string, object?> ToMap() {
        var m = new Dictionary<string, object?>();
        this.Write(m);
        if (this.Priority is { } priority) {
            // A priority of 0 or below throws here, though FromMap turns such stored values into
            // null instead.
            if (priority < 1) {
                throw new ArgumentOutOfRangeException(nameof(this.Priority), priority, "a priority starts at 1");
            }

            m["priority"] = priority;
        }

        m["stopIfTrue"] = this.StopIfTrue;
        return m;
    }

    /// <summary>
    /// A missing or unrecognised "type", including "cellIs", falls through to CellValueRule.Read.
    /// For example, a map with only "formula1" = "A1" becomes a GreaterThan rule comparing with
    /// "A1".
    /// </summary>
    internal static ConditionalFormat FromMap(IReadOnlyDictionary<string, object?> m) {
        var rule = Json.Str(m, "type") switch {
            "expression" => (ConditionalFormat)new FormulaRule(Json.Str(m, "formula1") ?? ""),
            "colorScale" => ColorScaleRule.Read(m),
            "dataBar" => DataBarRule.Read(m),
            "iconSet" => IconSetRule.Read(m),
            "top10" => new TopBottomRule(Json.Int(m, "rank") ?? 10, Json.IsTrue(m, "bottom"), Json.IsTrue(m, "percent")),
            "aboveAverage" => new AverageRule(Json.IsTrue(m, "below"), Json.IsTrue(m, "equalAverage"), Json.Int(m, "stdDev") ?? 0),
            "duplicateValues" => new DuplicateValuesRule(false),
            "uniqueValues" => new DuplicateValuesRule(true),
            "containsBlanks" => new CellContentRule(CellContent.Blanks),
            "notContainsBlanks" => new CellContentRule(CellContent.NonBlanks),
            "containsErrors" => new CellContentRule(CellContent.Errors),
            "notContainsErrors" => new CellContentRule(CellContent.NonErrors),
            "notContainsText" => new TextRule(TextRuleOperator.NotContains, Json.Str(m, "text") ?? ""),
            "timePeriod" => new DateOccurringRule(TimePeriodExtensions.From(Json.Str(m, "timePeriod")) ?? TimePeriod.Today),
            _ => CellValueRule.Read(m),
        };
        // The style is applied only to highlight rules, and only when "style" is itself a map;
        // otherwise the record keeps its default empty style.
        if (rule is HighlightRule highlight && Json.Map(m, "style") is { } style) {
            rule = highlight with { Style = ConditionalStyle.Read(style) };
        }

        // A stored priority that is missing, zero or negative, such as -3, reads as null.
        int priority = Json.Int(m, "priority") ?? 0;
        return rule with { Priority = priority > 0 ? priority : null, StopIfTrue = Json.IsTrue(m, "stopIfTrue") };
    }

    /// <summary>The text a color takes in a rule file: a theme, an indexed color, or a hex string.</summary>
    internal static string Token(Color color) =>
        color.IsTheme
            ? "theme:" + color.ThemeIndex.ToString(CultureInfo.InvariantCulture)
                + (color.Tint == 0 ? "" : ":" + color.Tint.ToString("R", CultureInfo.InvariantCulture))
            : color.IsIndexed
                ? "indexed:" + color.IndexedValue.ToString(CultureInfo.InvariantCulture)
                : color.ToHex();

    /// <summary>The other way: a theme and tint, a hex value, or the Color values a bar or an icon set holds.</summary>
    internal static Color? ColorOf(object? value) {
        // For "theme:3:0.4", parts is ["3", "0.4"] and the result is FromTheme(3, 0.4). A tint
        // that fails to parse becomes 0.
        if (value is string text && text.StartsWith("theme:", StringComparison.Ordinal)) {
            var parts = text["theme:".Length..].Split(':');
            // NumberStyles.None allows no sign or spaces, so "theme:-1" or "theme: 2" yields null
            // rather than a color.
            return int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int theme)
                ? Color.FromTheme(theme, parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double tint) ? tint : 0)
                : null;
        }

        // Only a bare 6- or 8-character string without '#' or ':' gets a '#' prefix and is parsed.
        // Every other value, such as "indexed:10" or "#FF0000", goes to Color.FromJson.
        return value is string hex && hex.Length is 6 or 8 && !hex.StartsWith('#') && !hex.Contains(':')
            ? Color.Parse("#" + hex)
            : Color.FromJson(value);
    }
}

/// <summary>A rule that checks a formula and styles the cells where it holds.</summary>
public abstract record HighlightRule : ConditionalFormat {
    /// <summary>How the cells look where the rule holds.</summary>
    public ConditionalStyle Style {
        get;
        init {
            field = value;
        }
    } = new();

    private protected HighlightRule() {
    }

    /// <summary>
    /// An empty style map is left out entirely, and FromMap then keeps the default style on read.
    /// </summary>
    private protected void WriteStyle(Dictionary<string, object?> m) {
        var style = this.Style.ToMap();
        if (style.Count > 0) {
            m["style"] = style;
        }
    }
}

/// <summary>A comparison against one or two formulas.</summary>
public sealed record CellValueRule : HighlightRule {
    /// <summary>
    /// Formula2 is required only for Between and NotBetween; the other operators accept it but do
    /// not need it.
    /// </summary>
    public CellValueRule(ComparisonOperator op, string formula1, string? formula2 = null) {
        ArgumentException.ThrowIfNullOrEmpty(formula1);
        if (op is ComparisonOperator.Between or ComparisonOperator.NotBetween && string.IsNullOrEmpty(formula2)) {
            throw new ArgumentException(op + " needs a second formula", nameof(formula2));
        }

        this.Operator = op;
        this.Formula1 = formula1;
        this.Formula2 = formula2;
    }

    public ComparisonOperator Operator {
        get;
        init {
            field = value;
        }
    }

    public string Formula1 {
        get;
        init {
            field = value;
        }
    }

    public string? Formula2 {
        get;
        init {
            field = value;
        }
    }

    internal override void Write(Dictionary<string, object?> m) {
        // The operator is mapped first, so an undefined enum value throws before the formulas are
        // checked.
        string op = this.Operator switch {
            ComparisonOperator.Between => "between",
            ComparisonOperator.NotBetween => "notBetween",
            ComparisonOperator.Equal => "equal",
            ComparisonOperator.NotEqual => "notEqual",
            ComparisonOperator.LessThan => "lessThan",
            ComparisonOperator.GreaterThanOrEqual => "greaterThanOrEqual",
            ComparisonOperator.GreaterThan => "greaterThan",
            ComparisonOperator.LessThanOrEqual => "lessThanOrEqual",
            _ => throw new ArgumentOutOfRangeException(nameof(this.Operator), this.Operator, "unknown comparison"),
        };
        // These repeat the constructor's checks because a with-expression or init setter can
        // replace Operator or the formulas afterwards.
        if (string.IsNullOrEmpty(this.Formula1)) {
            throw new ArgumentException("a cell-value rule needs the formula it compares with", nameof(this.Formula1));
        }

        if (this.Operator is ComparisonOperator.Between or ComparisonOperator.NotBetween && string.IsNullOrEmpty(this.Formula2)) {
            throw new ArgumentException(this.Operator + " needs a second formula", nameof(this.Formula2));
        }

        m["type"] = "cellIs";
        m["operator"] = op;
        m["formula1"] = this.Formula1;
        // formula2 is written even when null, so the key is always present.
        m["formula2"] = this.Formula2;
        this.WriteStyle(m);
    }

    /// <summary>
    /// The "cellIs" type covers both comparisons and three of the text operators; this method
    /// separates them by "operator". An empty stored formula2 reads as null.
    /// </summary>
    internal static HighlightRule Read(IReadOnlyDictionary<string, object?> m) {
        string formula1 = Json.Str(m, "formula1") ?? "";
        string? formula2 = Json.Str(m, "formula2") is { Length: > 0 } f2 ? f2 : null;
        return Json.Str(m, "operator") switch {
            "containsText" => new TextRule(TextRuleOperator.Contains, formula1),
            "notContains" => new TextRule(TextRuleOperator.NotContains, formula1),
            "beginsWith" => new TextRule(TextRuleOperator.BeginsWith, formula1),
            "endsWith" => new TextRule(TextRuleOperator.EndsWith, formula1),
            var value => new CellValueRule(ComparisonOperator.Equal, "0") with {
                Operator = value switch {
                    "between" => ComparisonOperator.Between,
                    "notBetween" => ComparisonOperator.NotBetween,
                    "equal" => ComparisonOperator.Equal,
                    "notEqual" => ComparisonOperator.NotEqual,
                    "lessThan" => ComparisonOperator.LessThan,
                    "greaterThanOrEqual" => ComparisonOperator.GreaterThanOrEqual,
                    "lessThanOrEqual" => ComparisonOperator.LessThanOrEqual,
                    _ => ComparisonOperator.GreaterThan,
                },
                Formula1 = formula1,
                Formula2 = formula2,
            },
        };
    }
}

/// <summary>A rule on the text a cell holds.</summary>
public sealed record TextRule(TextRuleOperator Operator, string Text) : HighlightRule {
    /// <summary>
    /// The stored shape is what CellValueRule.Read and FromMap expect, so each operator reads back
    /// as the same TextRule.
    /// </summary>
    internal override void Write(Dictionary<string, object?> m) {
        if (string.IsNullOrEmpty(this.Text)) {
            throw new ArgumentException("a text rule needs the text it looks for", nameof(this.Text));
        }

        // NotContains gets its own "notContainsText" type with a "text" key. The other operators
        // are stored as "cellIs" with the text in formula1.
        if (this.Operator == TextRuleOperator.NotContains) {
            m["type"] = "notContainsText";
            m["text"] = this.Text;
        } else {
            m["type"] = "cellIs";
            m["operator"] = this.Operator switch {
                TextRuleOperator.BeginsWith => "beginsWith",
                TextRuleOperator.EndsWith => "endsWith",
                TextRuleOperator.Contains => "containsText",
                _ => throw new ArgumentOutOfRangeException(nameof(this.Operator), this.Operator, "unknown text operator"),
            };
            m["formula1"] = this.Text;
        }

        this.WriteStyle(m);
    }
}

/// <summary>A cell content: a formula gives the condition.</summary>
public sealed record FormulaRule(string Formula) : HighlightRule {
    /// <summary>
    /// It is stored as "expression", which FromMap reads back into a FormulaRule from formula1.
    /// </summary>
    internal override void Write(Dictionary<string, object?> m) {
        ArgumentException.ThrowIfNullOrEmpty(this.Formula);
        m["type"] = "expression";
        m["formula1"] = this.Formula;
        this.WriteStyle(m);
    }
}

/// <summary>A cell content: one of the best or the worst values.</summary>
public sealed record TopBottomRule(int Rank, bool Bottom = false, bool Percent = false) : HighlightRule {
    internal override void Write(Dictionary<string, object?> m) {
        // Rank must be 1 to 1000, or 1 to 100 when Percent is set. For example, Rank 150 throws
        // with Percent but passes without it. FromMap reads a missing rank as 10.
        if (this.Rank < 1 || (this.Percent && this.Rank > 100) || this.Rank > 1000) {
            throw new ArgumentOutOfRangeException(nameof(this.Rank), this.Rank, "a rank runs from 1 to 1000, or to 100 as a percentage");
        }

        m["type"] = "top10";
        m["rank"] = this.Rank;
        m["bottom"] = this.Bottom;
        m["percent"] = this.Percent;
        this.WriteStyle(m);
    }
}
