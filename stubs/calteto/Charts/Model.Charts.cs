// A stand-in for the native calteto engine: the charts, chart-sheet charts and sparkline groups of the
// model (native/part1.md §L, part2.md §J and §U). Documents are stored as the library hands them in.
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

    /// <summary>A JSON object argument, or status 3.</summary>
    public static JsonObject Object(JsonNode? node) => node as JsonObject ?? throw Fail.Api("a JSON object is required");
}
