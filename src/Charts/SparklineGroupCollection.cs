using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Charts;

/// <summary>A sheet's sparkline groups, in the order they were added.</summary>
public sealed class SparklineGroupCollection : System.Collections.Generic.IReadOnlyList<SparklineGroup>
{
    private readonly Sheet _sheet;

    internal SparklineGroupCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <inheritdoc />
    public int Count => CaltetoNative.SparklineGroupCount(H, _sheet.Index);

    /// <summary>The group at position <paramref name="index"/>; throws when out of range.</summary>
    public SparklineGroup this[int index]
    {
        get
        {
            // A null answer is the native signal for an index that names no group.
            string? json = CaltetoNative.SparklineGroupInfo(H, _sheet.Index, index);
            if (json is null)
                throw new System.ArgumentOutOfRangeException(nameof(index), index, $"sparkline group index {index} of {Count}");
            var m = Json.Decode(json, "sparkline group");
            return new SparklineGroup(
                ChartTokens.SparklineTypeOf(Json.Str(m, "type") ?? ""),
                Json.Str(m, "dataRef") ?? "",
                Json.Str(m, "locationRef") ?? "",
                new SparklineStyle
                {
                    SeriesColor = Chart.ColorOf(m, "seriesColor"),
                    NegativeColor = Chart.ColorOf(m, "negativeColor"),
                    ShowMarkers = Json.IsTrue(m, "markers"),
                    ShowHighPoint = Json.IsTrue(m, "high"),
                    ShowLowPoint = Json.IsTrue(m, "low"),
                    ShowNegativePoints = Json.IsTrue(m, "negative"),
                });
        }
    }

    /// <summary>Adds a group drawing each row or column of <paramref name="dataRange"/> into the matching cell of <paramref name="locationRange"/>.</summary>
    /// <param name="type">How the sparklines draw their data.</param>
    /// <param name="dataRange">The plotted cells, A1 notation with a sheet name prefix where they are on another sheet.</param>
    /// <param name="locationRange">The cells the sparklines sit in, on this sheet.</param>
    /// <returns>The new group.</returns>
    public SparklineGroup Add(SparklineType type, string dataRange, string locationRange)
    {
        System.ArgumentNullException.ThrowIfNull(dataRange);
        System.ArgumentNullException.ThrowIfNull(locationRange);
        CaltetoNative.AddSparkline(H, _sheet.Index, type.Token(), dataRange, locationRange);
        // The new group is taken to be the last one, as AddSparkline appends.
        return this[Count - 1];
    }

    /// <summary>Replaces the style of the group at position <paramref name="index"/>; throws when out of range.</summary>
    public void SetStyle(int index, SparklineStyle style)
    {
        System.ArgumentNullException.ThrowIfNull(style);
        // Absent colours are sent as null, which removes any colour set before.
        var map = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["seriesColor"] = style.SeriesColor is null ? null : Chart.Hex(style.SeriesColor),
            ["negativeColor"] = style.NegativeColor is null ? null : Chart.Hex(style.NegativeColor),
            ["markers"] = style.ShowMarkers,
            ["high"] = style.ShowHighPoint,
            ["low"] = style.ShowLowPoint,
            ["negative"] = style.ShowNegativePoints,
        };
        if (!CaltetoNative.SetSparklineStyle(H, _sheet.Index, index, Json.Encode(map, "sparkline style")))
            throw new System.ArgumentOutOfRangeException(nameof(index), index, $"sparkline group index {index} of {Count}");
    }

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerator<SparklineGroup> GetEnumerator()
    {
        int n = Count;
        for (int i = 0; i < n; i++)
            yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One sparkline group: its type, data and location ranges, and style.</summary>
public sealed record SparklineGroup(SparklineType Type, string DataRange, string LocationRange, SparklineStyle Style);

/// <summary>A sparkline group's colours and highlighted points.</summary>
public sealed record SparklineStyle
{
    public Style.Color? SeriesColor { get; init; }
    public Style.Color? NegativeColor { get; init; }
    public bool ShowMarkers { get; init; }
    public bool ShowHighPoint { get; init; }
    public bool ShowLowPoint { get; init; }
    public bool ShowNegativePoints { get; init; }
}
