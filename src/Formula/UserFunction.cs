namespace Calteto.Sheets.Formula;

/// <summary>A custom function on cell values: the arguments as the formula gives them, one value back.</summary>
public delegate CellValue UserFunction(CellValue[] args);

/// <summary>A custom function on numbers: numeric arguments in, one number out.</summary>
public delegate double NumericUserFunction(double[] args);
