using System.Runtime.InteropServices;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Charts;
using Calteto.Sheets.Content;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

/// <summary>Base type of every exception thrown by this library.</summary>
public class CaltetoException : Exception
{
    public CaltetoException(string message) : base(message) { }
    public CaltetoException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>The workbook could not be read or written.</summary>
public class CaltetoIoException : CaltetoException
{
    public CaltetoIoException(string message) : base(message) { }
    public CaltetoIoException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>A formula is malformed or references something that cannot be resolved.</summary>
public class CaltetoFormulaException : CaltetoException
{
    public CaltetoFormulaException(string message) : base(message) { }
    public CaltetoFormulaException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// One cell. Addressed by A1 (<c>sheet.Cell("B4")</c>) or by zero-based row/column
/// (<c>sheet.Cell(3, 1)</c>).
/// </summary>
public sealed class Cell
{
    private readonly Sheet _sheet;
    /// <summary>
    /// Row and column are fixed at construction. Every value, formula or style read goes to the
    /// native workbook, so nothing is cached here.
    /// </summary>
    private readonly int _row, _col;

    /// <summary>Styled text across several formatting runs; null when the cell is plain.</summary>
    public RichText? RichText
    {
        get
        {
            var json = CaltetoNative.CellRichText(H, _sheet.Index, _row, _col);
            return json is null ? null : Content.RichText.FromJson(json);
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            CaltetoNative.SetRichText(H, _sheet.Index, _row, _col, value.ToJson());
        }
    }

    /// <summary>The note attached to this cell; null when it has none. Assigning null removes it.</summary>
    public Comment? Comment
    {
        get
        {
            // A comment comes back as [author, text]. A null or differently sized result means the
            // cell has none.
            var t = CaltetoNative.GetComment(H, _sheet.Index, _row, _col) ?? [];
            if (t.Length != 2) return null;
            var runs = new List<TextRun>();
            var json = CaltetoNative.CommentRuns(H, _sheet.Index, _row, _col);
            // Runs are fetched separately. A comment with no run data still returns, with an empty
            // run list.
            if (json is not null) foreach (var m in Json.DecodeList(json, "comment runs")) runs.Add(TextRun.FromMap(m));
            return new Comment(t[0] ?? "", t[1] ?? "") { Runs = runs };
        }
        set
        {
            if (value is null) { CaltetoNative.RemoveComment(H, _sheet.Index, _row, _col); return; }
            // Without runs, the plain author and text form is written. With runs, Text is not
            // sent, and the runs carry the text.
            if (value.Runs.Count == 0)
            {
                CaltetoNative.SetComment(H, _sheet.Index, _row, _col, value.Author, value.Text);
                return;
            }

            var items = new List<object?>();
            foreach (var r in value.Runs)
            {
                var m = new Dictionary<string, object?>
                {
                    ["text"] = r.Text, ["bold"] = r.Bold, ["italic"] = r.Italic,
                    ["underline"] = r.Underline, ["strikethrough"] = r.Strikethrough,
                };
                // Optional run fields are added only when set, so unset ones keep the native
                // default.
                if (r.FontName is not null) m["fontName"] = r.FontName;
                if (r.FontSize is { } s) m["fontSize"] = s;
                if (r.Color is not null) m["color"] = Content.RichText.CommentColor(r.Color);
                if (r.Script != FontVertical.Baseline) m["vertAlign"] = r.Script.Token();
                items.Add(m);
            }

            // A false result from the native call is reported as a bad argument value.
            if (!CaltetoNative.SetCommentRich(H, _sheet.Index, _row, _col, value.Author, Json.EncodeList(items, "comment runs")))
                throw new ArgumentException("a rich comment needs one or more runs, each with text", nameof(value));
        }
    }

    /// <summary>Where the note box sits when open, in points. Throws when the cell has no comment.</summary>
    public void SetCommentLayout(double width, double height, bool visible)
    {
        if (!CaltetoNative.SetCommentLayout(H, _sheet.Index, _row, _col, width, height, visible))
            throw new InvalidOperationException($"cell {Address} has no comment");
    }

    /// <summary>
    /// The cell's threaded comments, oldest first; a reply lists its parent's
    /// <see cref="ThreadedComment.Id"/> in <see cref="ThreadedComment.ParentId"/>.
    /// Empty for a cell without any.
    /// </summary>
    public ThreadedCommentCollection ThreadedComments => new(this);

    /// <summary>The hyperlink on this cell; null when it has none. Assigning null removes it.</summary>
    public Hyperlink? Hyperlink
    {
        get
        {
            var t = CaltetoNative.GetHyperlink(H, _sheet.Index, _row, _col) ?? [];
            // A hyperlink comes back as [address, display, tooltip]. Display and tooltip may be
            // null.
            return t.Length == 3 ? new Hyperlink(t[0] ?? "", t[1], t[2]) : null;
        }
        set
        {
            if (value is null) CaltetoNative.RemoveHyperlink(H, _sheet.Index, _row, _col);
            else CaltetoNative.SetHyperlink(H, _sheet.Index, _row, _col, value.Address, value.Display, value.Tooltip);
        }
    }

    internal Cell(Sheet sheet, int row, int col)
    {
        // An out-of-range row or column throws here, so every Cell holds a valid position.
        Grid.CheckRow(row, "row"); Grid.CheckColumn(col, "column");
        _sheet = sheet; _row = row; _col = col;
    }

    public int Row => _row;
    public Sheet Sheet => _sheet;
    /// <summary>
    /// The row is one-based in the address: row 3, column 1 gives "B4".
    /// </summary>
    public string Address => A1.ColumnName(_col) + (_row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    public int Column => _col;

    internal int SheetIndex => _sheet.Index;
    internal Workbook Workbook => _sheet.Workbook;
    private NativeHandle H => _sheet.Workbook.Handle;
    /// <summary>
    /// Value, formula and style go through the 1x1 range, so a single cell and a range share one
    /// code path.
    /// </summary>
    private CellRange Self => new(_sheet, _row, _col, _row, _col);

    // ---- values ----

    /// <summary>
    /// Assign a value, or read one.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public CellValue Value
    {
        get => Self.GetValues()[0, 0];
        set => Self.SetValues(new CellValue[,] { { value } });
    }

    /// <summary>
    /// The displayed text - the value through the cell's number format, as Excel
    /// shows it.
    /// </summary>
    public string FormattedText => CaltetoNative.CellFormattedText(H, _sheet.Index, _row, _col);

    /// <summary>Formula source without the leading '=', or null for a cell without one.
    /// Write raw source, or use <see cref="SetLocalizedFormula"/> for text already
    /// written in a locale other than en-US.</summary>
    [System.Diagnostics.CodeAnalysis.DisallowNull]
    public string? Formula { get => Self.GetFormulas()[0, 0]; set => Self.SetFormula(value); }

    /// <summary>
    /// Assigns a formula written in <paramref name="locale"/> - localized function
    /// names, arguments separator, decimal separator - after translating it to the
    /// canonical source Excel stores.
    /// </summary>
    /// <param name="formula">Formula text in <paramref name="locale"/>.</param>
    /// <param name="locale">An explicit BCP-47 Excel locale tag, e.g. "de-DE" or "pt-BR".</param>
    public void SetLocalizedFormula(string formula, string locale)
    {
        var canonical = CaltetoNative.LocalizeFormula(formula, locale, toCanonical: true);
        // The translated text may carry a leading '='. Formula stores source without it.
        if (canonical.StartsWith('=')) canonical = canonical[1..];
        Formula = canonical;
    }

    /// <summary>
    /// The formula as written in <paramref name="locale"/> - the inverse of
    /// <see cref="SetLocalizedFormula"/> for a cell that already has one. Returns
    /// <c>null</c> for a cell without a formula.
    /// </summary>
    /// <param name="locale">An explicit BCP-47 Excel locale tag, e.g. "de-DE" or "pt-BR".</param>
    public string? GetLocalizedFormula(string locale)
    {
        var f = Formula;
        // The stored formula is the canonical en-US form, and it is translated outward to the
        // locale here.
        return f is null ? null : CaltetoNative.LocalizeFormula(f, locale, toCanonical: false);
    }

    /// <summary>Removes value and formula, keeping the style.</summary>
    public void Clear() => Value = CellValue.Empty;

    // ---- dates ----

    private bool Date1904 => _sheet.Workbook.Date1904;

    /// <summary>The date stored here, or null when the cell holds something else.</summary>
    public DateOnly? DateValue
    {
        // Any number reads as a date, even one never formatted as a date. The serial is read in
        // the workbook's 1900 or 1904 system.
        get => Value is CellValue.Number n ? ToDate(n.Value) : (DateOnly?)null;
        set
        {
            // Assigning null clears the cell's value and formula.
            if (value is not { } d) { Value = CellValue.Empty; return; }
            Value = DateSerial.Of(d, Date1904);
            // A custom number format already on the cell is kept. Only General is replaced.
            ApplyDateFormatIfGeneral("yyyy-mm-dd");
        }
    }

    /// <summary>The date-time stored here, or null when the cell holds something else.</summary>
    public DateTime? DateTimeValue
    {
        get => Value is CellValue.Number n ? ToDateTime(n.Value) : (DateTime?)null;
        set
        {
            if (value is not { } dt) { Value = CellValue.Empty; return; }
            Value = DateSerial.Of(dt, Date1904);
            ApplyDateFormatIfGeneral("yyyy-mm-dd hh:mm:ss");
        }
    }

    // ---- typed reads ----

    /// <summary>
    /// Reads the cell as <typeparamref name="T"/>. The caller gets an exception,
    /// never a guessed value.
    /// </summary>
    /// <exception cref="InvalidCastException">
    /// The cell holds a different kind, or an error value.
    /// </exception>
    public T GetValue<T>()
    {
        var v = Value;
        if (TryConvert(v, out T result)) return result!;
        throw new InvalidCastException(
            $"cell {A1.ColumnName(_col)}{_row + 1} holds {Describe(v)}, which does not convert to {typeof(T).Name}");
    }

    /// <summary>Reads the cell as <typeparamref name="T"/> without throwing; returns false on a mismatch.</summary>
    public bool TryGetValue<T>(out T? value) => TryConvert(Value, out value);

    /// <summary>
    /// Conversion rules, stated once:
    /// <list type="bullet">
    /// <item>Integer types need an integer-valued number that fits (no silent rounding).</item>
    /// <item>A blank cell converts to the default of a nullable or reference <typeparamref name="T"/>.</item>
    /// <item>An error never converts; read the value as <see cref="CellValue"/> to inspect it.</item>
    /// </list>
    /// </summary>
    private bool TryConvert<T>(CellValue v, out T? result)
    {
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Reference types and Nullable<T> can hold the default, so a blank converts to them.
        bool nullableTarget = !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) is not null;

        object? boxed = null;
        // CellValue and object receive the value unconverted, including blanks and errors.
        if (typeof(T) == typeof(CellValue) || typeof(T) == typeof(object))
            boxed = v;
        else
            switch (v)
            {
                case CellValue.Blank:
                    // A blank converts to int?, but not to int.
                    result = default; return nullableTarget;
                case CellValue.Number n:
                    // The decimal bound is the magnitude of decimal.MaxValue. Casting a larger
                    // double to decimal would overflow.
                    if (target == typeof(double)) boxed = n.Value;
                    else if (target == typeof(decimal) && Math.Abs(n.Value) <= 7.922816251426434E28)
                        boxed = (decimal)n.Value;
                    else if (target == typeof(int) && n.Value == Math.Floor(n.Value) && n.Value >= int.MinValue && n.Value <= int.MaxValue)
                        boxed = (int)n.Value;
                    else if (target == typeof(long) && n.Value == Math.Floor(n.Value) && n.Value >= long.MinValue && n.Value < long.MaxValue)
                        boxed = (long)n.Value;
                    else if (target == typeof(DateTime)) boxed = ToDateTime(n.Value);
                    else if (target == typeof(DateOnly)) boxed = ToDate(n.Value);
                    break;
                // Text converts only to string: "42" does not become an int, and "TRUE" does not
                // become a bool.
                case CellValue.Text t when target == typeof(string):
                    boxed = t.Value; break;
                case CellValue.Bool b when target == typeof(bool):
                    boxed = b.Value; break;
            }

        // No rule produced a value, either because of a kind mismatch or an error value, so the
        // conversion fails.
        if (boxed is null) { result = default; return false; }
        result = (T)boxed;
        return true;
    }

    private static string Describe(CellValue v) => v switch
    {
        CellValue.Number => "a number",
        CellValue.Text => "text",
        CellValue.Bool => "a boolean",
        CellValue.Error e => $"the error {e.Display}",
        CellValue.Blank => "nothing",
        _ => "an array",
    };

    private DateOnly ToDate(double serial) => DateSerial.ToDate(serial, Date1904);
    private DateTime ToDateTime(double serial) => DateSerial.ToDateTime(serial, Date1904);

    // ---- formula audit ----

    /// <summary>Cells this cell's formula reads.</summary>
    public IReadOnlyList<Cell> Precedents => Cells(CaltetoNative.CellPrecedents(H, _sheet.Index, _row, _col));

    /// <summary>Cells whose formula reads this one, anywhere in the workbook.</summary>
    public IReadOnlyList<Cell> Dependents => Cells(CaltetoNative.CellDependents(H, _sheet.Index, _row, _col));

    /// <summary>The transitive closure of <see cref="Dependents"/>.</summary>
    public IReadOnlyList<Cell> AllDependents => Cells(CaltetoNative.CellAllDependents(H, _sheet.Index, _row, _col));

    private IReadOnlyList<Cell> Cells(int[]? triples)
    {
        var result = new List<Cell>();
        if (triples is not null)
            for (int k = 0; k + 2 < triples.Length; k += 3)
                result.Add(_sheet.Workbook.Sheets[triples[k]][triples[k + 1], triples[k + 2]]);
        return result;
    }

    // ---- range projections (a cell is a 1x1 range) ----

    public CellStyle Style { get => Self.Style; set => Self.Style = value; }

    /// <summary>Applies <paramref name="formatCode"/> when the cell's number format
    /// is still General.</summary>
    private void ApplyDateFormatIfGeneral(string formatCode)
    {
        var s = Style;
        // The style is copied with only the number format changed, and is written back only while
        // the format is still General.
        if (s.NumberFormat == "General") Style = s with { NumberFormat = formatCode };
    }
}
