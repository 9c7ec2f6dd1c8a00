namespace Calteto.Sheets.Charts;

/// <summary>A sheet's sparkline groups.</summary>
public sealed class SparklineGroupCollection
{
    private readonly Sheet _sheet;

    internal SparklineGroupCollection(Sheet sheet)
    {
        _sheet = sheet;
    }
}
