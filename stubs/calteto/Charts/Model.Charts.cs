// A stand-in for the native calteto engine: the charts, chart-sheet charts and sparkline groups of the
// model (native/part1.md §L, part2.md §J and §U). Documents are stored as the library hands them in; a pivot
// chart's series are pointed at its pivot's output (key "pivotName" names the pivot) at each refresh.
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public sealed partial class Sheet
{
    /// <summary>The charts drawn on this worksheet, in document order.</summary>
    public List<JsonObject> Charts { get; set; } = [];

    /// <summary>The one chart of a chart-sheet tab (Type "chart").</summary>
    public JsonObject? Chart { get; set; }

    /// <summary>Sparkline groups: type, dataRef, locationRef and the style keys merged in.</summary>
    public List<JsonObject> Sparklines { get; set; } = [];
}

public sealed partial class Book
{
    /// <summary>The chart-sheet tabs, in tab order (chart_sheet_* exports take positions in this list).</summary>
    public List<Sheet> ChartSheets() => Sheets.Where(s => s.Type == "chart").ToList();
}

/// <summary>Chart documents: patches and series values.</summary>
public static class ChartDocs
{
    /// <summary>Shallow merge: null removes a key, "removeSeries": i deletes series i.</summary>
    public static void Merge(JsonObject chart, JsonObject patch)
    {
        foreach (var (key, value) in patch.ToList())
        {
            if (key == "removeSeries")
            {
                var series = chart["series"] as JsonArray;
                var index = value is JsonValue v && v.TryGetValue(out int i) ? i : -1;
                if (series is null || index < 0 || index >= series.Count) throw Fail.Api($"no series {index} to remove");
                series.RemoveAt(index);
            }
            else if (value is null) chart.Remove(key);
            else chart[key] = value.DeepClone();
        }
    }

    /// <summary>
    /// Points the series of the sheet's charts on <paramref name="pivot"/> at its refreshed output: one series per value
    /// column (without the grand totals) over the item rows, categories the row labels, no name (the header cell above
    /// names it). Series keys other than values and categories are kept; surplus series are dropped.
    /// </summary>
    public static void FollowPivot(Sheet sheet, Pivot pivot)
    {
        if (pivot.Output is not { } a) return;
        string Range(int r1, int c1, int r2, int c2) =>
            Formulas.Reference.SheetPrefix(sheet.Name) + Formulas.A1.Range(a.Row + r1, a.Col + c1, a.Row + r2, a.Col + c2);
        int first = a.Top, last = a.Top + a.ItemRows - 1, count = a.ItemRows > 0 ? a.ValueColumns : 0;
        foreach (var chart in sheet.Charts.Where(c => (string?)c["pivotName"] == pivot.Name))
        {
            if (chart["series"] is not JsonArray series) chart["series"] = series = [];
            while (series.Count > count) series.RemoveAt(count);
            for (var j = 0; j < count; j++)
            {
                if (j == series.Count) series.Add((JsonNode)new JsonObject());
                series[j]!["values"] = Range(first, a.LabelColumns + j, last, a.LabelColumns + j);
                series[j]!["categories"] = Range(first, 0, last, a.LabelColumns - 1);
            }
        }
    }

    /// <summary>A JSON object argument, or status 3.</summary>
    public static JsonObject Object(JsonNode? node) => node as JsonObject ?? throw Fail.Api("a JSON object is required");
}
