using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>One validation rule, over one range.</summary>
public sealed record RangeValidation(CellRange Range, Validation Rule)
{
    /// <summary>
    /// Ranges starts as the one primary Range, so it is never empty unless replaced through init.
    /// </summary>
    private readonly ValueList<CellRange> _ranges = ValueList<CellRange>.FromNonNull([Range], nameof(Range));

    /// <summary>Every range this rule covers.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="value"/> holds a null.</exception>
    public IReadOnlyList<CellRange> Ranges
    {
        get => _ranges;
        // An init of Ranges replaces the whole list and does not add to it. Range keeps the value
        // it was given.
        init => _ranges = ValueList<CellRange>.FromNonNull(
            value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }
}

/// <summary>A sheet's data validation rules, in the order Excel stored them.</summary>
public sealed class ValidationCollection
    : IReadOnlyList<RangeValidation>
{
    private readonly Sheet _sheet;

    /// <summary>
    /// Only the sheet is held. Every member asks the native side again, so nothing here goes stale
    /// or needs refreshing.
    /// </summary>
    internal ValidationCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <inheritdoc/>
    public int Count => CaltetoNative.ValidationCount(H, _sheet.Index);

    /// <inheritdoc/>
    public RangeValidation this[int index]
    {
        get
        {
            // A null reply means no rule at that index. The message calls Count, which is a second
            // native query.
            var json = CaltetoNative.ValidationAt(H, _sheet.Index, index)
                ?? throw new ArgumentOutOfRangeException(nameof(index), index, $"validation index {index} of {Count}");
            var m = Json.Decode(json, "validation");
            // A missing coordinate reads as 0.
            var range = _sheet.GetRange(
                Json.Int(m, "r1").GetValueOrDefault(), Json.Int(m, "c1").GetValueOrDefault(),
                Json.Int(m, "r2").GetValueOrDefault(), Json.Int(m, "c2").GetValueOrDefault());
            // Range keeps the stored bounding box, while Ranges takes what RuleRanges.Read returns
            // for this entry.
            return new RangeValidation(range, Validation.FromMap(m))
            {
                Ranges = RuleRanges.Read(_sheet, m, range),
            };
        }
    }

    /// <summary>
    /// Adds a rule over a range: <c>sheet.Validations.Add("B2:B10",
    /// Validation.WholeNumber(ComparisonOperator.Between, "0", "150"))</c>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="range"/> or
    /// <paramref name="rule"/> is null.</exception>
    public void Add(string range, Validation rule) => Add(_sheet[range], rule);

    /// <summary>Adds a rule over a range.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="range"/> or
    /// <paramref name="rule"/> is null.</exception>
    public void Add(CellRange range, Validation rule)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(rule);
        CaltetoNative.AddValidation(H, _sheet.Index,
            range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn,
            Json.Encode(rule.ToMap(), "validation"));
    }

    /// <summary>
    /// Adds one rule over several ranges, or over a named range standing for several
    /// areas, as one rule over all of them.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void Add(IEnumerable<CellRange> ranges, Validation rule)
    {
        // The map is built before Split and encoded after it, because Split is handed the map. The
        // native call itself receives only the bounding box.
        ArgumentNullException.ThrowIfNull(rule);
        var map = rule.ToMap();
        var bounding = RuleRanges.Split(_sheet, ranges, map);
        CaltetoNative.AddValidation(H, _sheet.Index,
            bounding.FirstRow, bounding.FirstColumn, bounding.LastRow, bounding.LastColumn,
            Json.Encode(map, "validation"));
    }

    /// <summary>
    /// Removes a rule.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is not a
    /// rule index.</exception>
    public void RemoveAt(int index)
    {
        if (!CaltetoNative.RemoveValidation(H, _sheet.Index, index))
            throw new ArgumentOutOfRangeException(nameof(index), index, $"validation index {index} of {Count}");
    }

    /// <summary>
    /// Removes every rule of the sheet.
    /// </summary>
    public void Clear() => CaltetoNative.ClearValidations(H, _sheet.Index);

    /// <inheritdoc/>
    public IEnumerator<RangeValidation> GetEnumerator()
    {
        // Count is read once, so rules added during enumeration are not reached. Removing rules
        // during enumeration makes this[i] throw past the new end. Each item is a fresh decode.
        for (int n = Count, i = 0; i < n; i++)
            yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();
}
