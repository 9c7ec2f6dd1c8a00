using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>A data connection of the workbook: its name, connection string and command.</summary>
public sealed record DataConnection(string Name, string ConnectionString, string Command)
{
    /// <summary>A missing key reads as the empty string.</summary>
    internal static DataConnection FromMap(IReadOnlyDictionary<string, object?> m)
        => new(Json.Str(m, "name") ?? "", Json.Str(m, "connectionString") ?? "", Json.Str(m, "command") ?? "");
}
