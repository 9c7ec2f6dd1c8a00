namespace Calteto.Sheets.Content;

/// <summary>A sheet's conditional formats, in the order Excel stored them.</summary>
public sealed class ConditionalFormatCollection
{
    private readonly Sheet _sheet;

    internal ConditionalFormatCollection(Sheet sheet)
    {
        _sheet = sheet;
    }
}
