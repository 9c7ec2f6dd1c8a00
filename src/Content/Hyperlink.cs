namespace Calteto.Sheets.Content;

/// <summary>A cell's hyperlink: where it goes, the text shown and the tooltip.</summary>
public sealed record Hyperlink(string Address, string? Display = null, string? Tooltip = null);
