namespace Calteto.Sheets;

/// <summary>The timelines on every sheet of a workbook.</summary>
public sealed class TimelineCollection
{
    private readonly Workbook _workbook;

    internal TimelineCollection(Workbook workbook)
    {
        _workbook = workbook;
    }
}
