using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>A sheet's conditional formats, in the order Excel stored them.</summary>
public sealed class ConditionalFormatCollection
    : IReadOnlyList<RangeConditionalFormat>
{
    private readonly Sheet _sheet;

    /// <summary>
    /// Only the sheet is held. Every member asks the native side again, so nothing here goes stale
    /// or needs refreshing.
    /// </summary>
    internal ConditionalFormatCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <inheritdoc/>
    public int Count => CaltetoNative.CfCount(H, _sheet.Index);

    /// <inheritdoc/>
    public RangeConditionalFormat this[int index]
    {
        get
        {
            // A null reply means no rule at that index.
            var json = CaltetoNative.CfAt(H, _sheet.Index, index)
                ?? throw new ArgumentOutOfRangeException(nameof(index), index, $"conditional format index {index} of {Count}");
            var m = Json.Decode(json, "conditional format");
            // A missing coordinate reads as 0.
            var range = _sheet.GetRange(
                Json.Int(m, "r1").GetValueOrDefault(), Json.Int(m, "c1").GetValueOrDefault(),
                Json.Int(m, "r2").GetValueOrDefault(), Json.Int(m, "c2").GetValueOrDefault());
            return new RangeConditionalFormat(range, ConditionalFormat.FromMap(m))
            {
                Ranges = RuleRanges.Read(_sheet, m, range),
            };
        }
    }

    /// <summary>Adds a rule over a range given as A1 text, e.g. <c>"B2:B10"</c>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="range"/> or
    /// <paramref name="rule"/> is null.</exception>
    public void Add(string range, ConditionalFormat rule) => Add(_sheet[range], rule);

    /// <summary>Adds a rule over a range.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="range"/> or
    /// <paramref name="rule"/> is null.</exception>
    public void Add(CellRange range, ConditionalFormat rule)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(rule);
        CaltetoNative.AddConditionalFormat(H, _sheet.Index,
            range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn,
            Json.Encode(rule.ToMap(), "conditional format"));
    }

    /// <summary>Adds one rule over several ranges; the first range is the rule's anchor.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void Add(IEnumerable<CellRange> ranges, ConditionalFormat rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var map = rule.ToMap();
        var anchor = RuleRanges.Split(_sheet, ranges, map);
        CaltetoNative.AddConditionalFormat(H, _sheet.Index,
            anchor.FirstRow, anchor.FirstColumn, anchor.LastRow, anchor.LastColumn,
            Json.Encode(map, "conditional format"));
    }

    /// <summary>Removes a rule.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is not a
    /// rule index.</exception>
    public void RemoveAt(int index)
    {
        if (!CaltetoNative.RemoveConditionalFormat(H, _sheet.Index, index))
            throw new ArgumentOutOfRangeException(nameof(index), index, $"conditional format index {index} of {Count}");
    }

    /// <summary>Removes every rule of the sheet.</summary>
    public void Clear() => CaltetoNative.ClearConditionalFormats(H, _sheet.Index);

    /// <inheritdoc/>
    public IEnumerator<RangeConditionalFormat> GetEnumerator()
    {
        // Count is read once; each item is a fresh decode.
        for (int n = Count, i = 0; i < n; i++)
            yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();
}
