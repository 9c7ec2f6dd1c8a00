using System.Collections;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Pivots;

/// <summary>Live view over a pivot's calculated items for one field.</summary>
public sealed class PivotCalculatedItemCollection : IReadOnlyList<PivotCalculatedItem>
{
    private readonly PivotTable _pivot;
    private readonly string _field;

    internal PivotCalculatedItemCollection(PivotTable pivot, string field)
    {
        _pivot = pivot;
        _field = field;
    }

    /// <summary>
    /// Re-reads the pivot on every call, so Count, the indexer and enumeration each see the current
    /// state. An index taken from Count can go out of range if items change before the indexer is
    /// used.
    /// </summary>
    private List<PivotCalculatedItem> Current()
    {
        var result = new List<PivotCalculatedItem>();
        var list = Json.List(_pivot.Read(), "calculatedItems");
        if (list is not null)
        {
            foreach (var raw in list)
            {
                // Field names match case-insensitively. Entries that are not objects are skipped,
                // and a missing name or formula becomes an empty string.
                if (raw is Dictionary<string, object> o && string.Equals(
                        Json.Str(o, "field"), _field, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new PivotCalculatedItem(
                        Json.Str(o, "name") ?? "", Json.Str(o, "formula") ?? ""));
                }
            }
        }

        return result;
    }

    public int Count => Current().Count;
    public PivotCalculatedItem this[int index] => Current()[index];

    public void Add(string name, string formula)
    {
        ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
        ArgumentException.ThrowIfNullOrEmpty(formula, nameof(formula));
        // A false result from the native call is reported as a bad argument, and Changed is not
        // called, so a failed add leaves no change notice.
        if (!CaltetoNative.PivotAddCalculatedItem(_pivot.H, _pivot.S, _pivot.Index, _field, name, formula))
        {
            throw new ArgumentException("invalid calculated item: " + _field + "[" + name + "] = " + formula);
        }

        _pivot.Changed();
    }

    public bool Remove(string name)
    {
        ArgumentNullException.ThrowIfNull(name, nameof(name));
        // Changed is raised only when an item was actually removed. A name that is not there
        // returns false.
        var removed = CaltetoNative.PivotRemoveCalculatedItem(_pivot.H, _pivot.S, _pivot.Index, _field, name);
        if (removed)
        {
            _pivot.Changed();
        }

        return removed;
    }

    public IEnumerator<PivotCalculatedItem> GetEnumerator()
        => Current().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal static class PivotValueFilterTypeExtensions
{
    internal static string Wire(this PivotValueFilterType type) => type switch
    {
        PivotValueFilterType.GreaterThanOrEqual => "ge",
        PivotValueFilterType.GreaterThan => "gt",
        PivotValueFilterType.LessThanOrEqual => "le",
        PivotValueFilterType.LessThan => "lt",
        PivotValueFilterType.Equal => "eq",
        PivotValueFilterType.NotEqual => "ne",
        PivotValueFilterType.Between => "between",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Linear scan over the enum, so a value that Wire rejects would throw here too. A null wire
    /// matches nothing and reaches the throw.
    /// </summary>
    internal static PivotValueFilterType FromWire(string wire)
    {
        foreach (var value in Enum.GetValues<PivotValueFilterType>())
        {
            if (value.Wire() == wire)
            {
                return value;
            }
        }

        throw new ArgumentException("unknown value filter op: " + (wire ?? "null"));
    }
}

/// <summary>
/// A pivot table's style: a registered cell-style name and the parts of the pivot it applies to.
/// </summary>
public sealed record PivotStyle
{
    private readonly string _name = "";

    public PivotStyle(string name)
    {
        Name = name;
    }

    /// <summary>The registered cell-style name.</summary>
    public string Name
    {
        get => _name;
        // The constructor assigns through this init, so an empty name is rejected both on
        // construction and in a with-expression.
        init
        {
            ArgumentException.ThrowIfNullOrEmpty(value, nameof(value));
            _name = value;
        }
    }

    public bool ShowRowHeaders { get; init; } = true;

    public bool ShowColumnHeaders { get; init; } = true;

    public bool ShowRowStripes { get; init; }

    public bool ShowColumnStripes { get; init; }

    public bool ShowLastColumn { get; init; } = true;
}

/// <summary>
/// A "top N items" value filter — keeps only the <c>Value</c> largest (or <c>Bottom</c> smallest) of a field's
/// items, ranked by one of the data fields, where <c>Value</c> is an item count or a percent of all items.
/// </summary>
public sealed record PivotTopNFilter(
    int DataField,
    double Value,
    bool ByPercent = false,
    bool Bottom = false);

/// <summary>A filter on a field's item labels.</summary>
public sealed record PivotLabelFilter(PivotLabelFilterType Type, string Value);

/// <summary>
/// Filters a row/column field to the items whose aggregated value on a data field satisfies a comparison.
/// </summary>
public sealed record PivotValueFilter(
    int DataField,
    PivotValueFilterType Type,
    double Value,
    double Value2 = 0);

/// <summary>The sort options of a pivot field.</summary>
public sealed record PivotFieldSort(bool Ascending, int? ByDataField = default);

/// <summary>
/// Groups a pivot-field's item labels, either <b>numerically</b> (<see cref="Start"/>/<see cref="End"/>/<see cref="Interval"/>
/// into buckets) or by date part (<see cref="DateParts"/>).
/// </summary>
public sealed record PivotFieldGroup
{
    private readonly ValueList<PivotDateGroupBy> _dateParts;

    public PivotFieldGroup()
    {
        _dateParts = ValueList<PivotDateGroupBy>.Empty;
    }

    /// <summary>The date parts, in order; empty for a numeric group.</summary>
    public IReadOnlyList<PivotDateGroupBy> DateParts
    {
        get => _dateParts;
        // A null list throws; an empty list makes the group numeric, as IsDate reads.
        init => _dateParts = ValueList<PivotDateGroupBy>.From(value ?? throw new ArgumentNullException(nameof(value)));
    }

    public double Start { get; init; }

    public double End { get; init; }

    public double Interval { get; init; }

    public bool IsDate => DateParts.Count > 0;

    /// <summary>
    /// Written by hand so DateParts compares by content and order rather than by list reference.
    /// GetHashCode folds the parts in the same order to stay consistent with this.
    /// </summary>
    public bool Equals(PivotFieldGroup? other)
        => other is not null
           && Start.Equals(other.Start)
           && End.Equals(other.End)
           && Interval.Equals(other.Interval)
           && DateParts.SequenceEqual(other.DateParts);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Start);
        hash.Add(End);
        hash.Add(Interval);
        foreach (var part in DateParts)
        {
            hash.Add(part);
        }

        return hash.ToHashCode();
    }
}

/// <summary>How a data field's values are shown, relative to an optional base field and base item.</summary>
public sealed record PivotShowDataAs(
    PivotShowDataAsType Type,
    string? BaseField = default,
    string? BaseItem = default);
