using System;

namespace Calteto.Sheets.IO
{
    /// <summary>
    /// One row under construction by a <see cref="StreamWorkbook"/>. The model is cell-sparse: only
    /// columns named here carry a cell, so a row may have gaps and its columns may be named in any
    /// order. <see cref="AddNumber"/>, <see cref="AddText"/>, <see cref="AddBoolean"/>,
    /// <see cref="AddDate"/> and <see cref="Skip"/> place cells left to right. The <c>Set*</c>
    /// methods address any column directly.
    /// </summary>
    public sealed class StreamRow
    {
        /// <summary>
        /// The builder belongs to this workbook, and every style index is checked against the
        /// workbook's current StyleCount.
        /// </summary>
        private readonly StreamWorkbook _workbook;
        private int _cellCount;
        private int _numberCount;
        private int _stringCount;
        private int _nextColumn;
        private int _row;

        /// <summary>
        /// Kind codes travel to the native writer in the metadata array. Changing a value changes
        /// how the native side reads each cell.
        /// </summary>
        internal const int KindBlank         = 0;
        internal const int KindNumber        = 1;
        internal const int KindText          = 2;
        internal const int KindBool          = 3;
        internal const int KindFormula       = 4;
        internal const int KindFormulaCached = 5;

        /// <summary>
        /// Dates become days counted from this epoch, so 2000-01-01 becomes 36526. From 1900-03-01
        /// on, these numbers match Excel's day numbers.
        /// </summary>
        private static readonly DateOnly ExcelEpoch = new(1899, 12, 30);

        // Parallel arrays: three metadata ints per cell (column, kind, style), then a number
        // payload and a string payload consumed positionally. They grow geometrically, and after
        // a row is committed the same buffers are reset and reused for the next row.
        private int[] _meta = new int[48];
        private double[] _numbers = new double[16];
        private string?[] _strings = new string?[16];

        internal StreamRow(StreamWorkbook workbook)
        {
            _workbook = workbook;
        }

        /// <summary>Start a row in place, reusing the builder: one call per row, no allocation.</summary>
        internal StreamRow Reset(int row)
        {
            // The arrays are not cleared. The three counts alone decide which entries are live, so
            // older entries past them are ignored.
            _row = row;
            _cellCount = 0;
            _numberCount = 0;
            _stringCount = 0;
            // Each row starts placing Add* cells at column 0.
            _nextColumn = 0;
            return this;
        }

        internal int RowIndex => _row;
        internal int CellCount => _cellCount;
        internal int[] Meta => _meta;
        internal double[] Numbers => _numbers;
        internal string?[] Strings => _strings;

        /// <summary>A number at the next column, formatted by <paramref name="style"/>.</summary>
        public StreamRow AddNumber(double value, int style = 0) => SetNumber(_nextColumn, value, style);

        /// <summary>
        /// Text at the next column, shown as typed: a string that parses as a number is still a
        /// string. Null writes a blank, see <see cref="SetText"/>.
        /// </summary>
        public StreamRow AddText(string value, int style = 0) => SetText(_nextColumn, value, style);

        /// <summary>A boolean, stored as the numbers 1 and 0.</summary>
        public StreamRow AddBoolean(bool value, int style = 0) => SetBoolean(_nextColumn, value, style);

        /// <summary>A date, converted to the workbook's day-number encoding; null writes a blank.</summary>
        public StreamRow AddDate(DateOnly? value, int style = 0) => SetDate(_nextColumn, value, style);

        /// <summary>Leave a gap: the next cell lands one column further along.</summary>
        public StreamRow Skip()
        {
            _nextColumn++;
            return this;
        }

        /// <summary>A number at <paramref name="column"/>.</summary>
        public StreamRow SetNumber(int column, double value, int style = 0)
        {
            // The cell entry comes before its payload push. A failed column or style check
            // therefore leaves both arrays as they were.
            AddCell(column, KindNumber, style);
            PushNumber(value);
            return this;
        }

        /// <summary>Text at <paramref name="column"/>; null writes a blank.</summary>
        public StreamRow SetText(int column, string? value, int style = 0)
        {
            if (value == null)
            {
                return SetBlank(column, style);
            }
            AddCell(column, KindText, style);
            PushString(value);
            return this;
        }

        /// <summary>A boolean at <paramref name="column"/>, stored as 1 or 0.</summary>
        public StreamRow SetBoolean(int column, bool value, int style = 0)
        {
            AddCell(column, KindBool, style);
            // Booleans use the number payload, so the native side gets 1.0 or 0.0 in the numbers
            // array for a KindBool cell.
            PushNumber(value ? 1 : 0);
            return this;
        }

        /// <summary>
        /// A formula at <paramref name="column"/>, e.g. <c>=B2*2</c> or <c>B2*2</c>; a leading
        /// <c>=</c> is dropped, so both mean the same.
        /// </summary>
        public StreamRow SetFormula(int column, string formula) => SetFormula(column, formula, 0);

        /// <inheritdoc cref="SetFormula(int,string)"/>
        public StreamRow SetFormula(int column, string formula, int style)
        {
            // The formula is checked before the cell is added, so a refused one leaves the row as it was.
            var text = RequireFormula(formula);
            AddCell(column, KindFormula, style);
            PushString(text);
            return this;
        }

        /// <summary>
        /// A formula with a cached result, so it is not empty to a reader that does not evaluate it.
        /// </summary>
        public StreamRow SetFormula(int column, string formula, double cachedValue, int style)
        {
            // This kind pushes two payloads, the string first and then the number. The native side
            // consumes each array in cell order, so every kind must push a fixed set.
            var text = RequireFormula(formula);
            AddCell(column, KindFormulaCached, style);
            PushString(text);
            PushNumber(cachedValue);
            return this;
        }

        /// <summary>Leave a cell empty but give it a style — e.g. a shaded, empty cell in a form.</summary>
        public StreamRow SetBlank(int column, int style = 0)
        {
            // A blank cell pushes no payload, so it does not shift the positions of later numbers
            // or strings.
            AddCell(column, KindBlank, style);
            return this;
        }

        /// <summary>
        /// A date at <paramref name="column"/>, stored as a number in the day-number encoding so a
        /// date format can render it and arithmetic works; null writes a blank. The format is the one
        /// given to <see cref="StreamWorkbook.AddStyle"/> for <paramref name="style"/>, not chosen here.
        /// </summary>
        public StreamRow SetDate(int column, DateOnly? value, int style = 0)
        {
            if (value == null)
            {
                return SetBlank(column, style);
            }
            // DayNumber counts whole days from 0001-01-01. Subtracting the epoch's DayNumber gives
            // days since 1899-12-30.
            return SetNumber(column, value.Value.DayNumber - ExcelEpoch.DayNumber, style);
        }

        /// <summary>
        /// A timestamp at <paramref name="column"/>: its date in the day-number encoding plus its time
        /// of day as the fraction of the day Excel uses; null writes a blank. A <see cref="DateTime"/>
        /// of any <see cref="DateTime.Kind"/> is written as its own wall-clock reading, not converted.
        /// </summary>
        public StreamRow SetDateTime(int column, DateTime? value, int style = 0)
        {
            if (value == null)
            {
                return SetBlank(column, style);
            }
            DateTime dateTime = value.Value;
            // The fraction is ticks into the day over ticks per day, so 18:00 adds 0.75. For
            // example, 2000-01-01 18:00 becomes 36526.75.
            double number = DateOnly.FromDateTime(dateTime).DayNumber - ExcelEpoch.DayNumber
                          + (dateTime.TimeOfDay.Ticks / (double)TimeSpan.TicksPerDay);
            return SetNumber(column, number, style);
        }

        /// <summary>Hand the row to the writer.</summary>
        public void Commit() => _workbook.CommitRow(this);

        private void AddCell(int column, int kind, int style)
        {
            if (column < 0)
            {
                throw new ArgumentException("column must not be negative: " + column);
            }
            // The unsigned cast also sends negative styles to the throw, because -1 becomes a huge
            // value. Style 0 is always accepted, since StyleCount starts at 1.
            if ((uint)style >= (uint)_workbook.StyleCount)
            {
                throw new ArgumentOutOfRangeException(nameof(style),
                    style, "a style index is 0 or one that AddStyle returned; this writer has "
                         + _workbook.StyleCount);
            }
            // There are three metadata ints per cell, so the fourth cell (index 3) starts at
            // offset 9.
            int at = _cellCount * 3;
            if (at + 3 > _meta.Length)
            {
                // Growth at least doubles the array, so adding n cells costs amortised O(n)
                // copying.
                System.Array.Resize(ref _meta, Math.Max(_meta.Length * 2, at + 3));
            }
            _meta[at] = column;
            _meta[at + 1] = kind;
            _meta[at + 2] = style;
            _cellCount++;
            // Later Add* calls continue right after this cell, even when it was placed with a Set*
            // method. After SetNumber(5, …), AddText lands in column 6.
            _nextColumn = column + 1;
        }

        private void PushNumber(double value)
        {
            if (_numberCount == _numbers.Length)
            {
                // The array is full only when the count equals its length, so doubling always
                // leaves room for this push.
                System.Array.Resize(ref _numbers, _numbers.Length * 2);
            }
            _numbers[_numberCount++] = value;
        }

        private void PushString(string value)
        {
            if (_stringCount == _strings.Length)
            {
                System.Array.Resize(ref _strings, _strings.Length * 2);
            }
            _strings[_stringCount++] = value;
        }

        /// <summary>Strip a single leading <c>=</c>, so the setters accept a formula either way; a
        /// null or empty string is rejected here.</summary>
        private static string RequireFormula(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                throw new ArgumentException("formula must not be null or empty");
            }
            // Only one '=' is removed, so "==A1" keeps one. A formula that is just "=" becomes an
            // empty string and is passed through.
            return formula[0] == '=' ? formula.Substring(1) : formula;
        }
    }
}
