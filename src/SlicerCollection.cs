namespace Calteto.Sheets;

/// <summary>The slicers on every sheet of a workbook.</summary>
public sealed class SlicerCollection
{
    private readonly Workbook _workbook;

    internal SlicerCollection(Workbook workbook)
    {
        _workbook = workbook;
    }
}
