namespace Calteto.Sheets.IO
{
    /// <summary>
    /// A cell style for streaming writes: a number format and whether the text is bold or italic.
    /// Add one to a <see cref="StreamWorkbook"/> with <see cref="StreamWorkbook.AddStyle"/> and the
    /// returned index travels on each cell.
    /// </summary>
    public sealed record StreamStyle
    {
        /// <summary>An Excel number-format code, e.g. <c>#,##0.00</c>; null writes no format.</summary>
        public string? NumberFormat { get; init; }

        /// <summary>Bold text.</summary>
        public bool Bold { get; init; }

        /// <summary>Italic text.</summary>
        public bool Italic { get; init; }

        /// <summary>The plain style: no format, not bold, not italic.</summary>
        public static StreamStyle Default { get; } = new();
    }
}
