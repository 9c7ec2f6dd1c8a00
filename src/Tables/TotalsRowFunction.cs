namespace Calteto.Sheets.Tables;

/// <summary>The function of a table column's totals-row cell.</summary>
public enum TotalsRowFunction
{
    None,
    Sum,
    Min,
    Max,
    Average,
    Count,
    CountNums,
    StdDev,
    Var,
    /// <summary>A formula of the caller's own.</summary>
    Custom,
}
