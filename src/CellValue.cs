using System.Text;

namespace Calteto.Sheets;

/// <summary>
/// The value of a cell, or an argument or result inside a formula.
/// One type serves both roles. An array value is a two-dimensional
/// <see cref="Array"/>.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="Number"/> is a <see cref="double"/>, the way Excel
/// stores one.
/// </para>
/// <para>
/// <see cref="From(object?)"/> folds a host value to a <see cref="CellValue"/>
/// and throws on the types it cannot store.
/// </para>
/// </remarks>
public abstract record CellValue
{
    /// <summary>
    /// Only types in this assembly can derive, so the kinds of value stay limited to the nested
    /// records.
    /// </summary>
    private protected CellValue()
    {
    }

    /// <summary>The single empty cell.</summary>
    public static Blank Empty { get; } = new();

    /// <summary>The boolean true and false, as Excel functions return them.</summary>
    public static Bool True { get; } = new(true);
    public static Bool False { get; } = new(false);

    /// <summary>A text value.</summary>
    public static CellValue Of(string value) => new Text(value);

    /// <summary>A numeric value, the one Excel number kind.</summary>
    public static CellValue Of(double value) => new Number(value);
    /// <summary>
    /// Longs beyond 2^53 are not exact as a double; for example, 2^53 + 1 is stored as 2^53.
    /// </summary>
    public static CellValue Of(long value) => new Number(value);
    /// <summary>
    /// The cast rounds to the nearest double, so digits beyond about 15 to 17 significant figures
    /// are lost.
    /// </summary>
    public static CellValue Of(decimal value) => new Number((double)value);
    public static CellValue Of(bool value) => value ? True : False;

    public static CellValue OfError(CellError error) => new Error(error);

    /// <summary>
    /// The array is stored as passed, not copied, so later writes by the caller show through this
    /// value.
    /// </summary>
    public static CellValue OfArray(CellValue[,] values) => new Array(values);

    /// <summary>
    /// Fold a host value, or null, to the value type Excel would store.
    /// Throws for an object with no sensible cell representation.
    /// </summary>
    /// <remarks>
    /// A <see cref="DateTime"/> or <see cref="DateOnly"/> is refused
    /// under the message that routes the caller: a date's serial
    /// depends on the workbook's date system, and only the <c>Cell</c>
    /// surface knows that system.
    /// </remarks>
    public static CellValue From(object? value) => value switch
    {
        null => Empty,
        CellValue cellValue => cellValue,
        double d => new Number(d),
        float f => new Number(f),
        int i => new Number(i),
        long l => new Number(l),
        short s => new Number(s),
        byte b => new Number(b),
        sbyte sb => new Number(sb),
        ushort us => new Number(us),
        uint ui => new Number(ui),
        ulong ul => new Number(ul),
        decimal m => Of(m),
        string str => new Text(str),
        bool b => Of(b),
        char c => new Text(c.ToString()),
        _ => throw new ArgumentException(
            $"a {value.GetType().Name} cannot be written to a cell" +
            (value is DateTime or DateOnly
                ? "; a date's serial depends on the workbook, so write it through Cell.DateValue / DateTimeValue"
                : "")),
    };

    /// <summary>Implicit conversions from the common host types.</summary>
    public static implicit operator CellValue(double value) => new Number(value);
    /// <summary>
    /// A null string becomes Empty, whereas Of(string) always wraps its argument in a Text.
    /// </summary>
    public static implicit operator CellValue(string value) => value is null ? Empty : new Text(value);
    public static implicit operator CellValue(bool value) => Of(value);

    /// <summary>The display string for an error code.</summary>
    internal static string ErrorString(int code) => code switch
    {
        1 => "#NULL!",
        2 => "#DIV/0!",
        3 => "#VALUE!",
        4 => "#REF!",
        5 => "#NAME?",
        6 => "#NUM!",
        7 => "#N/A",
        8 => "#GETTING_DATA",
        9 => "#SPILL!",
        14 => "#CALC!",
        _ => "#VALUE!",
    };

    /// <summary>A number. <see cref="double"/> is the only number storage Excel has.</summary>
    public sealed record Number(double Value) : CellValue;

    /// <summary>A text value; all strings are the one text kind.</summary>
    public sealed record Text(string Value) : CellValue;

    /// <summary>A boolean, true or false.</summary>
    public sealed record Bool(bool Value) : CellValue;

    /// <summary>An error. <see cref="Code"/> is the cell error code, not a display string.</summary>
    public sealed record Error(CellError Code) : CellValue
    {
        /// <summary>The literal display string an Excel engine yields for this error.</summary>
        public string Display => ErrorString((int)Code);
    }

    /// <summary>The empty cell.</summary>
    public sealed record Blank : CellValue;

    /// <summary>
    /// A two-dimensional array, the shape an array function or a range
    /// argument takes.
    /// </summary>
    public sealed record Array(CellValue[,] Values) : CellValue
    {
        public int RowCount => Values.GetLength(0);
        public int ColumnCount => Values.GetLength(1);

        public CellValue this[int row, int column] => Values[row, column];

        /// <summary>
        /// Without this override, record equality would compare the CellValue[,] field by
        /// reference. Shape is checked first, so a 2x3 and a 3x2 array holding the same six cells
        /// differ. Cells are then compared in row-major order using each cell's own record
        /// equality.
        /// </summary>
        public bool Equals(Array? other) =>
            other is not null
            && RowCount == other.RowCount
            && ColumnCount == other.ColumnCount
            && Values.Cast<CellValue>().SequenceEqual(other.Values.Cast<CellValue>());

        /// <summary>
        /// Hashes the same shape and cells that Equals compares, so equal arrays always hash
        /// equally. The foreach walks the array in row-major order.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(RowCount);
            hash.Add(ColumnCount);
            foreach (var cell in Values)
                hash.Add(cell);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Prints the cells row by row, as in "Values = [[a, b], [c, d]]", rather than the array's
        /// type name. Returning true tells the record's ToString that members were written.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Values = [");
            for (var r = 0; r < RowCount; r++)
            {
                if (r > 0) builder.Append(", ");
                builder.Append('[');
                for (var c = 0; c < ColumnCount; c++)
                {
                    if (c > 0) builder.Append(", ");
                    builder.Append(Values[r, c]);
                }
                builder.Append(']');
            }
            builder.Append(']');
            return true;
        }
    }
}
