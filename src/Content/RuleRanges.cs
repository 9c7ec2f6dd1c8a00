using System.Globalization;

namespace Calteto.Sheets.Content;

/// <summary>
/// The target ranges of a conditional-format or validation rule. The first
/// range is the anchor - the reference cell of the rule's formula; any
/// further ranges share that same rule (extraRanges).
/// </summary>
internal static class RuleRanges
{
    /// Reads the stored ranges, or the single first range when none are
    /// stored.
    internal static IReadOnlyList<CellRange> Read(Sheet sheet, IReadOnlyDictionary<string, object> m, CellRange first)
    {
        List<CellRange> result = [];
        if (m.GetValueOrDefault("ranges") is IEnumerable<object> rs)
        {
            foreach (object o in rs)
            {
                // Entries that are not four-item lists are skipped, so one malformed entry does
                // not drop the others; if none survive, the first range is returned.
                if (o is not IList<object> l || l.Count != 4) continue;
                // Convert accepts numbers stored as int, long, double or numeric string; the
                // invariant culture keeps string parsing independent of the current locale.
                int At(int i) => Convert.ToInt32(l[i], CultureInfo.InvariantCulture);
                result.Add(sheet.GetRange(At(0), At(1), At(2), At(3)));
            }
        }
        return result.Count > 0 ? result : [first];
    }

    /// Writes the extra ranges of a multi-range rule into the map and
    /// returns the anchor - the first range, the rule's reference cell.
    internal static CellRange Split(Sheet sheet, IEnumerable<CellRange> ranges, Dictionary<string, object> map)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        // Copying once enumerates a lazy sequence only once, so validation and storage see the
        // same ranges.
        List<CellRange> all = [.. ranges];
        if (all.Count == 0) throw new ArgumentException("a rule needs at least one range", nameof(ranges));
        foreach (CellRange r in all)
        {
            if (r is null) throw new ArgumentNullException(nameof(ranges), "a range is null");
            if (!ReferenceEquals(r.Workbook, sheet.Workbook) || r.SheetIndex != sheet.Index)
                throw new ArgumentException($"a range of another sheet: {r}", nameof(ranges));
        }
        // A single-range rule writes nothing, so any existing extraRanges entry is left as it was.
        if (all.Count > 1)
            map["extraRanges"] = all.Skip(1).Select(r => (object)new List<object> { r.FirstRow, r.FirstColumn, r.LastRow, r.LastColumn }).ToList();
        return all[0];
    }
}
