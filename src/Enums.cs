namespace Calteto.Sheets;

/// <summary>How a new workbook keeps its cells.</summary>
public enum WorkbookStorage
{
    /// <summary>Cells kept by position; the best fit for mixed or small workbooks.</summary>
    Sparse,
    /// <summary>Cells kept by column; for large homogeneous numeric grids.</summary>
    Columnar,
}

/// <summary>What <see cref="License.Apply(string, LicenseMode)"/> does when a licence is not applied.</summary>
public enum LicenseMode
{
    /// <summary>Throws a <see cref="CaltetoException"/>.</summary>
    Required,
    /// <summary>Warns and goes on as an evaluation copy.</summary>
    FallbackToEvaluation,
}

/// <summary>The state of the licence in force.</summary>
public enum LicenseStatus
{
    Unlicensed,
    Licensed,
    Expired,
    Grace,
    Invalid,
}

/// <summary>A cell error; the values are the engine's error codes.</summary>
public enum CellError
{
    Null = 1,
    DivideByZero = 2,
    Value = 3,
    Reference = 4,
    Name = 5,
    Number = 6,
    NotAvailable = 7,
    GettingData = 8,
    Spill = 9,
    Calc = 14,
}

/// <summary>What a cell holds, one bit each.</summary>
[Flags]
public enum CellContents
{
    None = 0,
    Value = 1,
    Formula = 2,
    Style = 4,
    Comment = 8,
    Hyperlink = 16,
}

/// <summary>What a copy pastes.</summary>
public enum PasteType
{
    All,
    Values,
    Formulas,
    Formats,
    Comments,
}

/// <summary>The way cells move when cells are inserted or deleted.</summary>
public enum Shift
{
    Down,
    Right,
    Up,
    Left,
}

/// <summary>The function of a subtotal row; the values are the SUBTOTAL function numbers.</summary>
public enum SubtotalFunction
{
    Average = 1,
    Count = 2,
    CountA = 3,
    Max = 4,
    Min = 5,
    Product = 6,
    StdDev = 7,
    StdDevP = 8,
    Sum = 9,
    Var = 10,
    VarP = 11,
}

/// <summary>The function that consolidation applies to the values of one position or label.</summary>
public enum ConsolidateFunction
{
    Sum,
    Count,
    Average,
    Max,
    Min,
    Product,
    CountNums,
    StdDev,
    StdDevP,
    Var,
    VarP,
}

/// <summary>The comparison of an AutoFilter custom condition.</summary>
public enum FilterOperator
{
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
}

/// <summary>The unit of a date group in an AutoFilter.</summary>
public enum DateGrouping
{
    Year,
    Month,
    Day,
    Hour,
    Minute,
    Second,
}

/// <summary>Whether a sheet's tab shows.</summary>
public enum Visibility
{
    Visible,
    Hidden,
    /// <summary>Hidden, and not listed by the program's unhide command.</summary>
    VeryHidden,
}

/// <summary>The kind of a workbook tab.</summary>
public enum SheetType
{
    Worksheet,
    Chart,
    Dialog,
    MacroSheet,
    InternationalMacroSheet,
}

/// <summary>The way a sheet is shown.</summary>
public enum SheetViewType
{
    Normal,
    PageBreakPreview,
    PageLayout,
}

/// <summary>The orientation of printed pages.</summary>
public enum PageOrientation
{
    Portrait,
    Landscape,
}

/// <summary>The order in which a sheet larger than a page is printed.</summary>
public enum PageOrder
{
    DownThenOver,
    OverThenDown,
}

/// <summary>How cell errors print.</summary>
public enum PrintErrors
{
    Displayed,
    Blank,
    Dash,
    NotAvailable,
}

/// <summary>Whether and where notes print.</summary>
public enum PrintComments
{
    None,
    AtEnd,
    AsDisplayed,
}

/// <summary>One of the six parts of a page header or footer.</summary>
public enum HeaderFooterSection
{
    LeftHeader,
    CenterHeader,
    RightHeader,
    LeftFooter,
    CenterFooter,
    RightFooter,
}
