namespace Calteto.Sheets.Style;

/// <summary>The pattern of a cell fill; None comes first, so the default is no fill.</summary>
public enum PatternType
{
    None,
    Solid,
    MediumGray,
    DarkGray,
    LightGray,
    DarkHorizontal,
    DarkVertical,
    DarkDown,
    DarkUp,
    DarkGrid,
    DarkTrellis,
    LightHorizontal,
    LightVertical,
    LightDown,
    LightUp,
    LightGrid,
    LightTrellis,
    Gray125,
    Gray0625,
}

/// <summary>A font's underline; None comes first, so the default is none.</summary>
public enum Underline
{
    None,
    Single,
    Double,
    SingleAccounting,
    DoubleAccounting,
}

/// <summary>The line of a cell border edge.</summary>
public enum BorderStyle
{
    None,
    Thin,
    Medium,
    Dashed,
    Dotted,
    Thick,
    Double,
    Hair,
    MediumDashed,
    DashDot,
    MediumDashDot,
    DashDotDot,
    MediumDashDotDot,
    SlantDashDot,
}

/// <summary>The horizontal alignment of a cell's content; General comes first, so it is the default.</summary>
public enum HorizontalAlignment
{
    General,
    Left,
    Center,
    Right,
    Fill,
    Justify,
    CenterContinuous,
    Distributed,
}

/// <summary>The vertical alignment of a cell's content; Bottom comes first, so it is the default.</summary>
public enum VerticalAlignment
{
    Bottom,
    Top,
    Center,
    Justify,
    Distributed,
}

/// <summary>The edges of a cell's border; exactly these five.</summary>
public enum Side
{
    Left,
    Right,
    Top,
    Bottom,
    Diagonal,
}

/// <summary>The shape of a gradient fill; Linear comes first, so it is the default.</summary>
public enum GradientType
{
    Linear,
    Path,
}

/// <summary>The reading order of a cell's text; the values are the format's codes.</summary>
public enum ReadingOrder
{
    Context = 0,
    LeftToRight = 1,
    RightToLeft = 2,
}

/// <summary>Number formats every workbook has.</summary>
public static class BuiltInFormats
{
    /// <summary>The default format, which shows a value as it is.</summary>
    public const string General = "General";
}
