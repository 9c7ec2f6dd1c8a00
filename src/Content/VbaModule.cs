using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>A VBA module of the workbook's embedded project.</summary>
public sealed record VbaModule(string Name, string Kind, string Source)
{
    /// <summary>
    /// A module missing a field gets an empty name or source, and the kind "standard".
    /// </summary>
    internal static VbaModule FromMap(IReadOnlyDictionary<string, object?> m)
        => new(Json.Str(m, "name") ?? "", Json.Str(m, "kind") ?? "standard",
            Json.Str(m, "source") ?? "");
}
