using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets;

/// <summary>Options for an import: which columns, whether a header row is written, its labels and its style.</summary>
public sealed record ImportOptions
{
    private readonly ValueList<string> _columns;
    private readonly ValueList<string> _columnLabels;

    public IReadOnlyList<string>? Columns
    {
        get => _columns;
        init => _columns = ValueList<string>.FromNonNull(value, nameof(value));
    }

    /// <summary>
    /// A header row is written unless this is set to false.
    /// </summary>
    public bool Headers { get; init; } = true;
    public IReadOnlyList<string>? ColumnLabels
    {
        get => _columnLabels;
        init => _columnLabels = ValueList<string>.FromNonNull(value, nameof(value));
    }

    public CellStyle? HeaderStyle { get; init; }

    /// <summary>
    /// Shared defaults, used when no options are passed.
    /// </summary>
    internal static readonly ImportOptions Default = new();
}
