namespace Calteto.Sheets.Pivots;

/// <summary>How a data field summarizes its values; exactly these eleven.</summary>
public enum AggregateFunction
{
    Sum,
    Count,
    Average,
    Max,
    Min,
    Product,
    CountNums,
    StdDev,
    StdDevp,
    Var,
    Varp,
}

/// <summary>The unit by which a date field groups.</summary>
public enum PivotDateGroupBy
{
    Years,
    Quarters,
    Months,
    Days,
    Hours,
    Minutes,
    Seconds,
}

/// <summary>The test of a label filter on a field's items.</summary>
public enum PivotLabelFilterType
{
    BeginsWith,
    Contains,
    Equals,
    EndsWith,
}

/// <summary>The report layout of a pivot table.</summary>
public enum PivotLayout
{
    Compact,
    Outline,
    Tabular,
}

/// <summary>How a data field shows its values.</summary>
public enum PivotShowDataAsType
{
    Normal,
    PercentOfTotal,
    PercentOfRow,
    PercentOfColumn,
    PercentOfParent,
    DifferenceFrom,
    PercentDifferenceFrom,
    RunningTotal,
    RankAscending,
    RankDescending,
    Index,
    PercentOf,
    PercentOfParentRow,
    PercentOfParentColumn,
    RunningTotalPercent,
}

/// <summary>The test of a value filter on a field's items.</summary>
public enum PivotValueFilterType
{
    GreaterThanOrEqual,
    GreaterThan,
    LessThanOrEqual,
    LessThan,
    Equal,
    NotEqual,
    Between,
}

/// <summary>The area of a pivot table that a field is placed in.</summary>
internal enum PivotAxis
{
    Row,
    Column,
    Filter,
}

/// <summary>An item of a field that a formula over the field's other items computes.</summary>
public sealed record PivotCalculatedItem(string Name, string Formula);

/// <summary>A field that a formula over the other fields computes.</summary>
public sealed record PivotCalculatedField(string Name, string Formula);
