using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>A link to another workbook: its position among the links and the file it points at.</summary>
public sealed record ExternalLink(int Index, string Source)
{
    /// <summary>A missing index reads as 0 and a missing source as the empty string.</summary>
    internal static ExternalLink FromMap(IReadOnlyDictionary<string, object?> m)
        => new(Json.Int(m, "index") ?? 0, Json.Str(m, "source") ?? "");
}
