// A stand-in for the native calteto engine: the formula-related state of the model (names, calculation settings,
// array-formula groups, scenarios).
namespace Calteto.Engine;

/// <summary>A defined name: Scope is the sheet index, or -1 for the workbook.</summary>
public sealed class DefinedName
{
    public string Name { get; set; } = "";
    /// <summary>Formula source without the leading '='.</summary>
    public string Formula { get; set; } = "";
    public int Scope { get; set; } = -1;
}

/// <summary>An array formula over R1..R2 × C1..C2; every member cell holds the same formula text.</summary>
public sealed class ArrayGroup
{
    public int R1 { get; set; }
    public int C1 { get; set; }
    public int R2 { get; set; }
    public int C2 { get; set; }

    public bool Contains(int row, int col) => row >= R1 && row <= R2 && col >= C1 && col <= C2;
}

/// <summary>A what-if scenario: A1 cells and the input text each gets when shown.</summary>
public sealed class Scenario
{
    public string Name { get; set; } = "";
    public List<string> Cells { get; set; } = [];
    public List<string> Values { get; set; } = [];
}

public sealed partial class Book
{
    public List<DefinedName> Names { get; set; } = [];
    public bool Iterative { get; set; }
    public int MaxIterations { get; set; } = 100;
    public double MaxChange { get; set; } = 0.001;

    partial void OnCellsChanged(Sheet sheet) => Calc.Changed(this);
}

public sealed partial class Sheet
{
    public List<ArrayGroup> ArrayGroups { get; set; } = [];
    public List<Scenario> Scenarios { get; set; } = [];

    public ArrayGroup? GroupAt(int row, int col) => ArrayGroups.FirstOrDefault(g => g.Contains(row, col));

    /// <summary>Writing into an array group breaks it: the group goes and its cells keep their last values as plain values.</summary>
    public void BreakArray(int row, int col)
    {
        if (GroupAt(row, col) is not { } group) return;
        ArrayGroups.Remove(group);
        foreach (var (_, _, cell) in CellsIn(group.R1, group.C1, group.R2, group.C2)) cell.Formula = null;
    }
}
