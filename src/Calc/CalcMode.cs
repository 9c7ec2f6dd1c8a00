namespace Calteto.Sheets.Calc;

/// <summary>When formulas are recalculated; the values are the engine's codes.</summary>
public enum CalcMode
{
    /// <summary>After every change.</summary>
    Automatic = 0,
    /// <summary>Only when asked.</summary>
    Manual = 1,
    /// <summary>After every change, except data tables.</summary>
    AutomaticExceptTables = 2,
}

/// <summary>Maps between <see cref="CalcMode"/> and the engine's codes.</summary>
public static class CalcModeExtensions
{
    /// <summary>An unknown code reads as <see cref="CalcMode.Automatic"/>.</summary>
    public static CalcMode FromCode(int code) => code switch
    {
        1 => CalcMode.Manual,
        2 => CalcMode.AutomaticExceptTables,
        _ => CalcMode.Automatic,
    };

    /// <summary>The engine's code; an undefined value throws.</summary>
    public static int Code(this CalcMode mode) => mode switch
    {
        CalcMode.Automatic => 0,
        CalcMode.Manual => 1,
        CalcMode.AutomaticExceptTables => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "unknown calculation mode"),
    };
}
