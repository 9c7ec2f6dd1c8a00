namespace Calteto.Sheets.IO;

/// <summary>Options for <see cref="Workbook.OpenAsync(Stream, string, OpenOptions?)"/>.</summary>
public sealed record OpenOptions
{
    /// <summary>
    /// The password of an encrypted workbook. Required when the source is
    /// encrypted; an encrypted stream also needs its leading bytes for
    /// detection, so pass a seekable stream.
    /// </summary>
    public string? Password { get; init; }
}
