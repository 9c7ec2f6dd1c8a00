// A stand-in for the native calteto engine: draws a plain picture of a chart from its series values on the
// renderer's shape canvas: columns or bars, lines, or pie slices. No text, axes or legend.
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static class ChartDrawing
{
    private static readonly uint[] Palette = [0x4472C4, 0xED7D31, 0xA5A5A5, 0xFFC000, 0x5B9BD5, 0x70AD47];

    /// <summary>The chart drawn on a width × height canvas; <paramref name="sheet"/> resolves unqualified references.</summary>
    public static Canvas Draw(Book book, Sheet sheet, JsonObject chart, int width, int height)
    {
        var canvas = new Canvas(width, height);
        var chartType = Text(chart, "type") ?? "column";
        var series = (chart["series"] as JsonArray ?? []).OfType<JsonObject>()
            .Select((s, i) => (Type: Text(s, "chartType") ?? chartType, Values: Values(book, sheet, s), Colour: Colour(s) ?? Palette[i % Palette.Length]))
            .Where(s => s.Values.Count > 0).ToList();
        if (series.Count == 0) return canvas;
        double left = width * 0.05, top = height * 0.05, w = width * 0.9, h = height * 0.9;

        if (chartType is "pie" or "doughnut")
        {
            var values = series[0].Values.Select(Math.Abs).ToList();
            double total = values.Sum(), start = 0, r = Math.Min(w, h) / 2, cx = left + w / 2, cy = top + h / 2;
            for (var i = 0; i < values.Count && total > 0; i++)
            {
                var sweep = values[i] / total * 360;
                canvas.Pie(cx, cy, r, start, sweep, Palette[i % Palette.Length]);
                start += sweep;
            }
            if (chartType == "doughnut") canvas.Pie(cx, cy, r * ((int?)chart["holeSize"] ?? 50) / 100, 0, 360, 0xFFFFFF);
            return canvas;
        }

        var all = series.SelectMany(s => s.Values).ToList();
        double min = Math.Min(0, all.Min()), max = Math.Max(0, all.Max());
        if (max == min) max = min + 1;
        var count = series.Max(s => s.Values.Count);
        var bars = series.Where(s => !IsLine(s.Type)).ToList();
        var horizontal = chartType == "bar";
        // Position of a value along the value axis, and the slot of a category along the other axis.
        double Along(double v) => horizontal ? left + (v - min) / (max - min) * w : top + h - (v - min) / (max - min) * h;
        double slot = (horizontal ? h : w) / count, start0 = horizontal ? top : left;
        foreach (var (s, n) in bars.Select((s, n) => (s, n)))
            for (var i = 0; i < s.Values.Count; i++)
            {
                double thick = slot * 0.8 / bars.Count, at = start0 + i * slot + slot * 0.1 + n * thick;
                double a = Along(0), b = Along(s.Values[i]);
                if (horizontal) canvas.FillRect(Math.Min(a, b), at, Math.Abs(b - a), thick, s.Colour);
                else canvas.FillRect(at, Math.Min(a, b), thick, Math.Abs(b - a), s.Colour);
            }
        foreach (var s in series.Where(s => IsLine(s.Type)))
            canvas.Polyline(s.Values.Select((v, i) => (left + (i + 0.5) * w / count, Along(v))), s.Colour, 2);
        return canvas;
    }

    private static bool IsLine(string type) => type is "line" or "scatter" or "area" or "radar" or "stock";

    private static string? Text(JsonObject node, string key) => node[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static uint? Colour(JsonObject series) =>
        Text(series, "fillColor") is { Length: 6 } hex && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var rgb) ? rgb : null;

    /// <summary>The numbers of the series' value reference (non-numbers as 0), or its cached values when the reference reads nothing.</summary>
    private static List<double> Values(Book book, Sheet sheet, JsonObject series)
    {
        var values = new List<double>();
        if (Text(series, "values") is { } reference)
            foreach (var a in Calc.Areas(book, book.Sheets.IndexOf(sheet), reference.TrimStart('=')))
                for (var r = a.Row1; r <= a.Row2; r++)
                    for (var c = a.Col1; c <= a.Col2; c++)
                        values.Add(book.Sheets[a.Sheet].ValueAt(r, c) is { Kind: Kind.Number } v ? v.Num : 0);
        if (values.Count == 0 && series["numValues"] is JsonArray cached)
            values.AddRange(cached.Select(n => n is JsonValue v && v.TryGetValue(out double d) ? d : 0));
        return values;
    }
}
