// A stand-in for the native calteto engine: the value a cell or a formula holds.
namespace Calteto.Engine.Formulas;

/// <summary>Kinds 0..4 are the wire tags of the cell value codec.</summary>
public enum ValueKind : byte { Blank = 0, Number = 1, Text = 2, Bool = 3, Error = 4, Array = 5, Reference = 6 }

/// <summary>Error codes as the library's CellError numbers them; their texts are the model's <see cref="Engine.Value.ErrorNames"/>.</summary>
public static class Errors
{
    public const int Div0 = 2, Value = 3, Ref = 4, Name = 5, Num = 6, NA = 7, Calc = 14;

    public static string Text(int code) => Engine.Value.ErrorNames.GetValueOrDefault(code, "#VALUE!");

    public static int Code(string text) =>
        Engine.Value.ErrorNames.FirstOrDefault(e => string.Equals(e.Value, text, StringComparison.OrdinalIgnoreCase)).Key;
}

/// <summary>A rectangle on one sheet, rows and columns 0-based and inclusive.</summary>
public readonly record struct RefArea(int Sheet, int Row1, int Col1, int Row2, int Col2)
{
    public int Rows => Row2 - Row1 + 1;
    public int Cols => Col2 - Col1 + 1;
}

/// <summary>An immutable value: blank, number, text, bool, error, array or (inside evaluation) a reference.</summary>
public sealed class Value
{
    public ValueKind Kind { get; }
    /// <summary>The number; 1/0 for a bool; the error code for an error.</summary>
    public double Number { get; }
    public string Text { get; } = "";
    public Value[,]? Array { get; }
    public RefArea Area { get; }

    Value(ValueKind kind, double number = 0, string text = "", Value[,]? array = null, RefArea area = default)
    {
        Kind = kind; Number = number; Text = text; Array = array; Area = area;
    }

    public static readonly Value Blank = new(ValueKind.Blank);
    public static readonly Value True = new(ValueKind.Bool, 1);
    public static readonly Value False = new(ValueKind.Bool, 0);
    public static readonly Value Empty = new(ValueKind.Text);

    public static Value Of(double d) => double.IsFinite(d) ? new(ValueKind.Number, d) : Error(Errors.Num);
    public static Value Of(string s) => new(ValueKind.Text, 0, s);
    public static Value Of(bool b) => b ? True : False;
    public static Value Error(int code) => new(ValueKind.Error, code);
    public static Value OfArray(Value[,] a) => new(ValueKind.Array, array: a);
    public static Value OfArea(RefArea a) => new(ValueKind.Reference, area: a);

    /// <summary>Builds a value from the wire codec (tag, number, string).</summary>
    public static Value FromWire(byte tag, double num, string? str) => tag switch
    {
        1 => Of(num),
        2 => Of(str ?? ""),
        3 => Of(num != 0),
        4 => Error((int)num),
        _ => Blank,
    };

    public bool IsError => Kind == ValueKind.Error;
    public int ErrorCode => (int)Number;
    public bool Bool => Number != 0;

    /// <summary>The wire tag (0..4) for a scalar.</summary>
    public byte Tag => Kind <= ValueKind.Error ? (byte)Kind : (byte)0;

    public override string ToString() => Kind switch
    {
        ValueKind.Number => Number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        ValueKind.Text => Text,
        ValueKind.Bool => Bool ? "TRUE" : "FALSE",
        ValueKind.Error => Errors.Text(ErrorCode),
        _ => "",
    };
}
