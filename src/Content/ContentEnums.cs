namespace Calteto.Sheets.Content;

/// <summary>What a data validation allows.</summary>
public enum ValidationType
{
    WholeNumber,
    Decimal,
    List,
    Date,
    Time,
    TextLength,
    Custom,
    /// <summary>Any value; only the prompt shows.</summary>
    Any,
}

/// <summary>
/// The comparison of a data validation or of a cell-value condition. Between comes first, so the
/// default is between.
/// </summary>
public enum ComparisonOperator
{
    Between,
    NotBetween,
    Equal,
    NotEqual,
    LessThan,
    GreaterThanOrEqual,
    GreaterThan,
    LessThanOrEqual,
}

/// <summary>The alert shown when a value breaks a validation.</summary>
public enum ValidationErrorStyle
{
    Stop,
    Warning,
    Information,
}

/// <summary>The dates a date-occurring condition matches.</summary>
public enum TimePeriod
{
    Today,
    Yesterday,
    Tomorrow,
    Last7Days,
    ThisWeek,
    LastWeek,
    NextWeek,
    ThisMonth,
    LastMonth,
    NextMonth,
}

/// <summary>How a colour scale, data bar or icon set threshold is given.</summary>
public enum ThresholdType
{
    Min,
    Max,
    AutoMin,
    AutoMax,
    Number,
    Percent,
    Percentile,
    Formula,
}

/// <summary>The icons of an icon-set condition.</summary>
public enum IconSetType
{
    ThreeArrows,
    ThreeArrowsGray,
    ThreeFlags,
    ThreeTrafficLights1,
    ThreeTrafficLights2,
    ThreeSigns,
    ThreeSymbols,
    ThreeSymbols2,
    ThreeStars,
    ThreeTriangles,
    FourArrows,
    FourArrowsGray,
    FourRedToBlack,
    FourRating,
    FourTrafficLights,
    FiveArrows,
    FiveArrowsGray,
    FiveRating,
    FiveQuarters,
    FiveBoxes,
}

/// <summary>Where a data bar's axis sits.</summary>
public enum DataBarAxisPosition
{
    Middle,
    None,
    Automatic,
}

/// <summary>The way data bars grow.</summary>
public enum DataBarDirection
{
    LeftToRight,
    RightToLeft,
    Context,
}

/// <summary>The test of a text condition.</summary>
public enum TextRuleOperator
{
    Contains,
    NotContains,
    BeginsWith,
    EndsWith,
}

/// <summary>The cells a cell-content condition matches.</summary>
public enum CellContent
{
    Blanks,
    NonBlanks,
    Errors,
    NonErrors,
}
