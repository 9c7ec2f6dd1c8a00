using Calteto.Sheets.Drawing;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>A timeline as the workbook reports it.</summary>
/// <param name="Name">The timeline's name, unique in the workbook.</param>
/// <param name="Source">The pivot or table whose dates it filters.</param>
/// <param name="DateField">The date field it shows.</param>
/// <param name="SheetName">The sheet it is shown on.</param>
/// <param name="Start">The first day of the selected range.</param>
/// <param name="End">The last day of the selected range.</param>
public sealed record Timeline(string Name, string Source, string DateField, string? SheetName, DateTime Start, DateTime End);

/// <summary>The timelines on every sheet of a workbook.</summary>
/// <remarks>No list is cached: every member reads the timelines from the workbook again.</remarks>
public sealed class TimelineCollection : IReadOnlyList<Timeline>
{
    private readonly Workbook _workbook;

    internal TimelineCollection(Workbook workbook)
    {
        _workbook = workbook;
    }

    private NativeHandle H => _workbook.Handle;

    private List<Timeline> Snapshot()
    {
        var date1904 = _workbook.Date1904;
        var result = new List<Timeline>();
        foreach (var item in Json.DecodeList(CaltetoNative.TimelinesJson(H), "timelines"))
        {
            result.Add(new Timeline(Json.Str(item, "name") ?? "", Json.Str(item, "source") ?? "", Json.Str(item, "dateField") ?? "",
                Json.Str(item, "sheetName"), DateSerial.ToDateTime(Json.Num(item, "start") ?? 0, date1904),
                DateSerial.ToDateTime(Json.Num(item, "end") ?? 0, date1904)));
        }
        return result;
    }

    /// <summary>The number of timelines in the workbook.</summary>
    public int Count => CaltetoNative.TimelineCount(H);

    /// <summary>The timeline at <paramref name="index"/> (0-based).</summary>
    public Timeline this[int index]
    {
        get
        {
            var list = Snapshot();
            if (index < 0 || index >= list.Count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"timeline index {index} of {list.Count}");
            return list[index];
        }
    }

    /// <summary>Adds a timeline over <paramref name="dateField"/> of the pivot or table <paramref name="source"/>, shown on its sheet;
    /// its range starts as the whole span of the field's dates.</summary>
    /// <exception cref="CaltetoException">The name is taken, or the source or field is unknown.</exception>
    public Timeline Add(string name, string source, string dateField)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(dateField);
        CaltetoNative.AddTimeline(H, name, source, dateField);
        return this[Count - 1];
    }

    /// <summary>As <see cref="Add(string,string,string)"/>, shown over <paramref name="anchor"/> on <paramref name="sheet"/>.</summary>
    public Timeline Add(string name, string source, string dateField, Sheet sheet, DrawingAnchor anchor)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(dateField);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(anchor);
        CaltetoNative.AddTimelineAnchored(H, name, source, dateField, sheet.Index, anchor.From.Row, anchor.From.Column, anchor.To.Row, anchor.To.Column);
        return this[Count - 1];
    }

    /// <summary>Selects the dates from <paramref name="start"/> to <paramref name="end"/> on the named timeline.</summary>
    /// <exception cref="ArgumentException"><paramref name="end"/> is before <paramref name="start"/>.</exception>
    /// <exception cref="KeyNotFoundException">No timeline has that name.</exception>
    public void SetRange(string name, DateTime start, DateTime end)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (end < start)
            throw new ArgumentException("the range ends before it starts", nameof(end));
        var date1904 = _workbook.Date1904;
        if (!CaltetoNative.SetTimelineRange(H, name, DateSerial.Of(start, date1904), DateSerial.Of(end, date1904)))
            throw new KeyNotFoundException("no timeline named " + name);
    }

    /// <inheritdoc/>
    public IEnumerator<Timeline> GetEnumerator() => Snapshot().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
