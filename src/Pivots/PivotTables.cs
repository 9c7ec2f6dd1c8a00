using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Calteto.Sheets.Pivots;

/// <summary>
/// A pivot table of a sheet, opened by index.
///
/// <para>
/// A thin view over the engine's model: every read parses the current model, every edit goes through an
/// exported mutation and then reports the change to the workbook. A handle to a pivot that no longer exists
/// throws on read and on edit.
/// </para>
/// </summary>
public sealed class PivotTable
{
    private readonly Sheet _sheet;

    internal PivotTable(Sheet sheet, int index)
    {
        _sheet = sheet;
        Index = index;
        RowFields = new PivotAxisFieldCollection(this, PivotAxis.Row);
        ColumnFields = new PivotAxisFieldCollection(this, PivotAxis.Column);
        FilterFields = new PivotAxisFieldCollection(this, PivotAxis.Filter);
        DataFields = new PivotDataFieldCollection(this);
        Fields = new PivotFieldCollection(this);
        CalculatedFields = new PivotCalculatedFieldCollection(this);
    }

    internal Calteto.Sheets.Internal.NativeHandle H => _sheet.Workbook.Handle;
    internal int S => _sheet.Index;

    /// <summary>Position of the pivot among its sheet's pivot tables (the engine pivot-index argument).</summary>
    public int Index { get; }

    /// <summary>The sheet the pivot belongs to.</summary>
    public Calteto.Sheets.Sheet Sheet => _sheet;

    // ----- identity and source -----

    /// <summary>The pivot name.</summary>
    public string Name => Calteto.Sheets.Internal.Json.Str(Read(), "name") ?? "";

    /// <summary>The anchor cell, A1 notation on the owning sheet.</summary>
    public string Location => Calteto.Sheets.Internal.Json.Str(Read(), "location") ?? "";

    /// <summary>The source range reference.</summary>
    public string Source => Calteto.Sheets.Internal.Json.Str(Read(), "sourceRef") ?? "";

    /// <summary>The application that last refreshed the table, null when none is recorded.</summary>
    public string? RefreshedBy => Calteto.Sheets.Internal.Json.Str(Read(), "refreshedBy");

    /// <summary>The source field names, in source column order.</summary>
    public IReadOnlyList<string> SourceFields
    {
        get
        {
            List<string> names = [];
            List<object>? list = Calteto.Sheets.Internal.Json.List(Read(), "sourceFields");
            if (list is not null)
            {
                foreach (object item in list)
                {
                    // A non-string entry becomes an empty name rather than being dropped, which
                    // keeps positions aligned with source columns.
                    names.Add(item as string ?? "");
                }
            }

            return names;
        }
    }

    // ----- the four field areas -----

    /// <summary>Fields laid out down the rows; each may carry subtotals and a caption.</summary>
    public PivotAxisFieldCollection RowFields { get; }

    /// <summary>Fields laid out across the columns; each may carry subtotals and a caption.</summary>
    public PivotAxisFieldCollection ColumnFields { get; }

    /// <summary>Report filter fields.</summary>
    /// <remarks>A report filter field has no subtotals; its selected item is PivotField.PageItem.</remarks>
    public PivotAxisFieldCollection FilterFields { get; }

    /// <summary>The value fields, aggregated per intersection.</summary>
    public PivotDataFieldCollection DataFields { get; }

    /// <summary>The source fields' own settings: sort, item filters, grouping.</summary>
    public PivotFieldCollection Fields { get; }

    /// <summary>User-defined calculated fields.</summary>
    public PivotCalculatedFieldCollection CalculatedFields { get; }

    // ----- layout and baked presentation -----

    /// <summary>Report layout.</summary>
    public PivotLayout Layout
    {
        get => PivotLayoutExtensions.FromEngine(Calteto.Sheets.Internal.Json.Str(Read(), "layout"));
        set => Require(Calteto.Sheets.Internal.CaltetoNative.PivotSetLayout(H, S, Index, PivotLayoutExtensions.EngineName(value)), "the layout could not be set");
    }

    /// <summary>Whether the row grand total is printed.</summary>
    public bool ShowRowGrandTotals
    {
        get => Calteto.Sheets.Internal.Json.IsTrue(Read(), "grandTotalRow");
        // The engine sets both grand totals in one call, so the current column flag is read first
        // and sent back unchanged.
        set => Require(Calteto.Sheets.Internal.CaltetoNative.PivotSetGrandTotals(H, S, Index, value, ShowColumnGrandTotals), "the grand totals could not be set");
    }

    /// <summary>Whether the column grand total is printed.</summary>
    public bool ShowColumnGrandTotals
    {
        get => Calteto.Sheets.Internal.Json.IsTrue(Read(), "grandTotalColumn");
        // The row flag is read back first so that setting the column flag leaves it unchanged.
        set => Require(Calteto.Sheets.Internal.CaltetoNative.PivotSetGrandTotals(H, S, Index, ShowRowGrandTotals, value), "the grand totals could not be set");
    }

    /// <summary>The grand total label, null when unset.</summary>
    public string? GrandTotalCaption
    {
        get => Calteto.Sheets.Internal.Json.Str(Read(), "grandTotalCaption");
        set => Require(Calteto.Sheets.Internal.CaltetoNative.PivotSetGrandTotalCaption(H, S, Index, value), "the grand total caption could not be set");
    }

    /// <summary>
    /// The pivot style; null when the pivot has none.
    /// </summary>
    public PivotStyle? Style
    {
        get
        {
            Dictionary<string, object>? style = Calteto.Sheets.Internal.Json.Map(Read(), "style");
            if (style is null)
            {
                return null;
            }

            string? name = Calteto.Sheets.Internal.Json.Str(style, "name");
            // A style entry with a missing or empty name reads as no style at all.
            if (name is null || name.Length == 0)
            {
                return null;
            }

            return new PivotStyle(name)
            {
                ShowRowHeaders = Calteto.Sheets.Internal.Json.IsTrue(style, "showRowHeaders"),
                ShowColumnHeaders = Calteto.Sheets.Internal.Json.IsTrue(style, "showColHeaders"),
                ShowRowStripes = Calteto.Sheets.Internal.Json.IsTrue(style, "showRowStripes"),
                ShowColumnStripes = Calteto.Sheets.Internal.Json.IsTrue(style, "showColStripes"),
                ShowLastColumn = Calteto.Sheets.Internal.Json.IsTrue(style, "showLastColumn"),
            };
        }
        // A null style sends a null name with every flag false. Flags left false on a given style
        // are sent as false.
        set => Require(Calteto.Sheets.Internal.CaltetoNative.SetPivotStyle(H, S, Index, value?.Name, value?.ShowRowHeaders == true, value?.ShowColumnHeaders == true, value?.ShowRowStripes == true, value?.ShowColumnStripes == true, value?.ShowLastColumn == true), "the style could not be set");
    }

    // ----- refresh -----

    /// <summary>
    /// Recompute the pivot from its source range, returning the engine's non-negative result.
    /// </summary>
    /// <remarks>
    /// Throws when the source range cannot be resolved.
    /// </remarks>
    public int Refresh()
    {
        // A negative result is the engine's failure signal. On success the workbook gets a refresh
        // notice, not the generic change notice.
        int n = Calteto.Sheets.Internal.CaltetoNative.PivotRefresh(H, S, Index);
        if (n < 0)
        {
            // Building the message reads the model again, so a pivot that has vanished surfaces as
            // InvalidOperationException from Source instead.
            throw new CaltetoException("pivot refresh failed: source range not resolvable: " + Source);
        }

        _sheet.Workbook.NotePivotRefreshed(_sheet, Index);
        return n;
    }

    // ----- internals shared with the field wrappers -----

    internal Dictionary<string, object?> Read()
    {
        // Each call parses a fresh model, so two reads in a row can see different states if the
        // pivot is edited in between. A null model means the pivot index no longer resolves, which
        // turns into InvalidOperationException for every reader.
        string? json = Calteto.Sheets.Internal.CaltetoNative.PivotInfo(H, S, Index)
            ?? throw new InvalidOperationException($"pivot table {Index} no longer exists");
        return Calteto.Sheets.Internal.Json.Decode(json!, "pivot table");
    }

    internal void Changed() => _sheet.Workbook.NotePivotChanged(_sheet, Index);

    /// <summary>
    /// The workbook is told of a change only after the engine reports success. A refused edit
    /// throws without notifying, so nothing is marked for saving.
    /// </summary>
    internal void Require(bool ok, string what)
    {
        if (!ok)
        {
            throw new InvalidOperationException(what);
        }

        Changed();
    }

    /// <summary>
    /// Unknown names throw ArgumentException here. Indexing by name through PivotFieldCollection
    /// throws KeyNotFoundException instead.
    /// </summary>
    internal string SourceField(string name) =>
        TrySourceField(name) ?? throw new ArgumentException("unknown pivot source field: " + name, nameof(name));

    /// <summary>
    /// Matching ignores case and returns the stored spelling, so callers always pass the canonical
    /// name to the engine. Source fields are searched before calculated fields, so a calculated
    /// field whose name differs from a source field only by case is never found. A null name
    /// throws.
    /// </summary>
    internal string? TrySourceField(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        foreach (string field in SourceFields)
        {
            if (string.Equals(field, name, StringComparison.OrdinalIgnoreCase))
            {
                return field;
            }
        }

        foreach (PivotCalculatedField calculated in CalculatedFields)
        {
            if (string.Equals(calculated.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return calculated.Name;
            }
        }

        return null;
    }
}

// ======================================================================================================= axis fields

/// <summary>A pivot's fields on one axis: rows, columns or report filters, in order.</summary>
public sealed class PivotAxisFieldCollection : IReadOnlyList<PivotAxisField>
{
    private readonly PivotTable _pivot;
    private readonly PivotAxis _axis;

    internal PivotAxisFieldCollection(PivotTable pivot, PivotAxis axis)
    {
        _pivot = pivot;
        _axis = axis;
    }

    /// <summary>
    /// Any axis other than Row or Column maps to the filter key and the "page" area name, so the
    /// two properties must stay in step.
    /// </summary>
    internal string Key => _axis == PivotAxis.Row ? "rowFields" : _axis == PivotAxis.Column ? "columnFields" : "filterFields";
    internal string Area => _axis == PivotAxis.Row ? "row" : _axis == PivotAxis.Column ? "column" : "page";
    internal bool IsFilter => _axis == PivotAxis.Filter;

    /// <summary>
    /// Entries that are not JSON objects are skipped, so positions count object entries only.
    /// </summary>
    internal List<Dictionary<string, object?>> Items()
    {
        List<Dictionary<string, object?>> output = [];
        List<object>? items = Calteto.Sheets.Internal.Json.List(_pivot.Read(), Key);
        if (items is not null)
        {
            foreach (object item in items)
            {
                if (item is Dictionary<string, object?> map)
                {
                    output.Add(map);
                }
            }
        }

        return output;
    }

    /// <inheritdoc />
    public int Count => Items().Count;

    /// <inheritdoc />
    public PivotAxisField this[int position]
    {
        get
        {
            int count = Count;
            if (position < 0 || position >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(position), position, $"field position {position} of {count}");
            }

            // The returned handle holds only a position. It re-reads the axis on each access, so
            // after a remove or move it can describe a different field.
            return new PivotAxisField(_pivot, this, position);
        }
    }

    /// <summary>Append a field to the area and return it, so settings can be chained.</summary>
    public PivotAxisField Add(string sourceField)
    {
        string field = _pivot.SourceField(sourceField);
        _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotAddField(_pivot.H, _pivot.S, _pivot.Index, field, Area), "field " + field + " could not be added");
        // The handle points at the last position, counted by a read taken after the add.
        return new PivotAxisField(_pivot, this, Count - 1);
    }

    /// <summary>Remove the field at the given position, throwing when it does not exist.</summary>
    public void RemoveAt(int position)
    {
        // Any refusal by the engine is reported as out of range. The count in the message is read
        // after the failed call.
        if (!Calteto.Sheets.Internal.CaltetoNative.PivotRemoveField(_pivot.H, _pivot.S, _pivot.Index, Area, position))
        {
            throw new ArgumentOutOfRangeException(nameof(position), position, $"field position {position} of {Count}");
        }

        _pivot.Changed();
    }

    /// <summary>Move a field from one position to another, throwing out of range.</summary>
    public void Move(int from, int to)
    {
        // Report filters are rejected before the engine is called.
        if (IsFilter)
        {
            throw new NotSupportedException("report filter fields cannot be reordered");
        }

        if (!Calteto.Sheets.Internal.CaltetoNative.PivotMoveField(_pivot.H, _pivot.S, _pivot.Index, Area, from, to))
        {
            throw new ArgumentOutOfRangeException(nameof(from), $"cannot move field {from} to {to} of {Count}");
        }

        _pivot.Changed();
    }

    /// <inheritdoc />
    public IEnumerator<PivotAxisField> GetEnumerator()
    {
        // The count is fixed when enumeration starts. Edits made while enumerating can leave
        // yielded handles past the end, and their reads then throw.
        int count = Count;
        for (int index = 0; index < count; index++)
        {
            yield return new PivotAxisField(_pivot, this, index);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// One pivot field placed on an axis: its subtotals and caption, with
/// the source's own settings reached through <see cref="PivotTable.Fields"/>.
/// </summary>
public sealed class PivotAxisField
{
    private readonly PivotTable _pivot;
    private readonly PivotAxisFieldCollection _axis;

    internal PivotAxisField(PivotTable pivot, PivotAxisFieldCollection axis, int position)
    {
        _pivot = pivot;
        _axis = axis;
        Position = position;
    }

    /// <summary>The position of the field on its axis.</summary>
    public int Position { get; }

    /// <summary>
    /// The position is checked only against the current length. A different field now at the same
    /// position is not detected.
    /// </summary>
    private Dictionary<string, object?> Own()
    {
        List<Dictionary<string, object?>> items = _axis.Items();
        if (Position >= items.Count)
        {
            throw new InvalidOperationException($"field {Position} is no longer on the axis");
        }

        return items[Position];
    }

    /// <summary>The source field name, never the caption.</summary>
    public string SourceName => Calteto.Sheets.Internal.Json.Str(Own(), "name") ?? "";

    /// <summary>The source column index.</summary>
    public int SourceIndex => Calteto.Sheets.Internal.Json.Int(Own(), "sourceIndex") ?? 0;

    /// <summary>
    /// The user caption shown in place of the source name, null for none.
    /// </summary>
    public string? Caption
    {
        get => Calteto.Sheets.Internal.Json.Str(Own(), "caption");
        set => _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotSetFieldCaption(_pivot.H, _pivot.S, _pivot.Index, _axis.Area, Position, value), "the caption could not be set");
    }

    /// <summary>The heading actually drawn for the field, the caption or else the source name.</summary>
    public string DisplayName => Caption ?? SourceName;

    /// <summary>
    /// Whether this field's subtotal rows and columns are shown.
    /// </summary>
    /// <remarks>
    /// A report filter field has no subtotals: assigning on the filter axis is rejected.
    /// </remarks>
    public bool ShowSubtotals
    {
        get => Calteto.Sheets.Internal.Json.IsTrue(Own(), "showSubtotals");
        set
        {
            // The filter-axis check runs before the engine call, so no mutation is attempted.
            if (_axis.IsFilter)
            {
                throw new NotSupportedException("a report filter field has no subtotals");
            }

            _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotSetFieldSubtotals(_pivot.H, _pivot.S, _pivot.Index, _axis.Area, Position, value), "the subtotals could not be set");
        }
    }

    /// <summary>
    /// The sorting, item filter and grouping settings of this field.
    /// </summary>
    /// <remarks>Read and write always act on the source field.</remarks>
    public PivotField Settings => _pivot.Fields[SourceName];
}

// =========================================================================================================== values

/// <summary>A pivot's value fields, the aggregated measures in laid-out order.</summary>
public sealed class PivotDataFieldCollection : IReadOnlyList<PivotDataField>
{
    private readonly PivotTable _pivot;

    internal PivotDataFieldCollection(PivotTable pivot) => _pivot = pivot;

    internal List<Dictionary<string, object?>> Items()
    {
        List<Dictionary<string, object?>> output = [];
        List<object>? items = Calteto.Sheets.Internal.Json.List(_pivot.Read(), "dataFields");
        if (items is not null)
        {
            foreach (object item in items)
            {
                if (item is Dictionary<string, object?> map)
                {
                    output.Add(map);
                }
            }
        }

        return output;
    }

    /// <inheritdoc />
    public int Count => Items().Count;

    /// <inheritdoc />
    public PivotDataField this[int position]
    {
        get
        {
            int count = Count;
            if (position < 0 || position >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(position), position, $"data field position {position} of {count}");
            }

            return new PivotDataField(_pivot, this, position);
        }
    }

    /// <summary>
    /// Add a value field aggregating the source field, with Sum by default and an optional name.
    /// </summary>
    /// <remarks>
    /// Throws when the source name is neither a source field nor a calculated field.
    /// </remarks>
    public PivotDataField Add(string sourceField, AggregateFunction function = AggregateFunction.Sum, string? name = null)
    {
        // Fails with ArgumentException before the engine is called when the name is neither a
        // source nor a calculated field. The resolved spelling is what gets stored.
        string field = _pivot.SourceField(sourceField);
        _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotAddDataField(_pivot.H, _pivot.S, _pivot.Index, field, AggregateFunctionExtensions.Ooxml(function), name), "data field " + field + " could not be added");
        // As with axis fields, the new value field is taken to be the last one after the add.
        return new PivotDataField(_pivot, this, Count - 1);
    }

    /// <summary>Remove the value field at the given position, throwing when it does not exist.</summary>
    public void RemoveAt(int position)
    {
        // Value fields share the remove and move exports with the axes, under the area name
        // "data".
        if (!Calteto.Sheets.Internal.CaltetoNative.PivotRemoveField(_pivot.H, _pivot.S, _pivot.Index, "data", position))
        {
            throw new ArgumentOutOfRangeException(nameof(position), position, $"data field position {position} of {Count}");
        }

        _pivot.Changed();
    }

    /// <summary>Move a value field from one position to another, throwing out of range.</summary>
    public void Move(int from, int to)
    {
        if (!Calteto.Sheets.Internal.CaltetoNative.PivotMoveField(_pivot.H, _pivot.S, _pivot.Index, "data", from, to))
        {
            throw new ArgumentOutOfRangeException(nameof(from), $"cannot move data field {from} to {to} of {Count}");
        }

        _pivot.Changed();
    }

    /// <inheritdoc />
    public IEnumerator<PivotDataField> GetEnumerator()
    {
        int count = Count;
        for (int index = 0; index < count; index++)
        {
            yield return new PivotDataField(_pivot, this, index);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// One value field: the source it aggregates, the aggregation, the caption and
/// the show-values-as transform.
/// </summary>
public sealed class PivotDataField
{
    private readonly PivotTable _pivot;
    private readonly PivotDataFieldCollection _owner;

    internal PivotDataField(PivotTable pivot, PivotDataFieldCollection owner, int position)
    {
        _pivot = pivot;
        _owner = owner;
        Position = position;
    }

    /// <summary>The position of the value field.</summary>
    public int Position { get; }

    private Dictionary<string, object?> Own()
    {
        List<Dictionary<string, object?>> items = _owner.Items();
        if (Position >= items.Count)
        {
            throw new InvalidOperationException($"data field {Position} no longer exists");
        }

        return items[Position];
    }

    /// <summary>The source field the value aggregates.</summary>
    public string SourceName => Calteto.Sheets.Internal.Json.Str(Own(), "name") ?? "";

    /// <summary>The source column index.</summary>
    public int SourceIndex => Calteto.Sheets.Internal.Json.Int(Own(), "sourceIndex") ?? 0;

    /// <summary>The aggregation step.</summary>
    public AggregateFunction Function =>
        AggregateFunctionExtensions.FromOoxml(Calteto.Sheets.Internal.Json.Str(Own(), "aggregation"));

    /// <summary>The user-given value-field name, null when none was given.</summary>
    public string? CustomName => Calteto.Sheets.Internal.Json.Str(Own(), "customName");

    /// <summary>The effective display name: the engine's, else the custom one, else the source name.</summary>
    public string DisplayName => Calteto.Sheets.Internal.Json.Str(Own(), "displayName") ?? CustomName ?? SourceName;

    /// <summary>
    /// The show-values-as transform, normal by default; assigning null restores the normal one.
    /// </summary>
    public PivotShowDataAs ShowDataAs
    {
        get
        {
            Dictionary<string, object?> entry = Own();
            // A missing transform reads as Normal, with whatever base field and item the entry
            // carries.
            string? type = Calteto.Sheets.Internal.Json.Str(entry, "showDataAs");
            return new PivotShowDataAs(
                type is null ? PivotShowDataAsType.Normal : PivotShowDataAsTypeExtensions.FromWire(type),
                Calteto.Sheets.Internal.Json.Str(entry, "baseField"),
                Calteto.Sheets.Internal.Json.Str(entry, "baseItem"));
        }
        // The property type is non-nullable, but null is accepted and becomes Normal with no base
        // field or item.
        [param: AllowNull]
        set
        {
            PivotShowDataAs show = value ?? new PivotShowDataAs(PivotShowDataAsType.Normal, null, null);
            _pivot.Require(
                Calteto.Sheets.Internal.CaltetoNative.SetPivotShowDataAs(_pivot.H, _pivot.S, _pivot.Index, Position, PivotShowDataAsTypeExtensions.Wire(show.Type), show.BaseField, show.BaseItem),
                "the show-values-as setting could not be applied");
        }
    }
}

// ======================================================================================================== field view

/// <summary>
/// The view of the pivot's fields, looked up by the field's source name.
/// </summary>
public sealed class PivotFieldCollection : IEnumerable<PivotField>
{
    private readonly PivotTable _pivot;

    internal PivotFieldCollection(PivotTable pivot) => _pivot = pivot;

    /// <summary>The settings view of a source field or a calculated field, throwing for an unknown name.</summary>
    public PivotField this[string sourceField] =>
        TryGet(sourceField, out PivotField? field) ? field : throw new KeyNotFoundException("unknown pivot source field: " + sourceField);

    /// <summary>Same as the indexer, as the boolean-plus-out form.</summary>
    public bool TryGet(string sourceField, [NotNullWhen(true)] out PivotField? field)
    {
        // The view is keyed by the canonical spelling, so lookups differing only in case return
        // equal names.
        string? canonical = _pivot.TrySourceField(sourceField);
        field = canonical is null ? null : new PivotField(_pivot, canonical);
        return field is not null;
    }

    /// <inheritdoc />
    public IEnumerator<PivotField> GetEnumerator()
    {
        // Enumeration covers source fields only. Calculated fields reachable through the indexer
        // are not yielded.
        foreach (string name in _pivot.SourceFields)
        {
            yield return new PivotField(_pivot, name);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// One source field's settings: sort, item filters and grouping.
/// </summary>
public sealed class PivotField
{
    private readonly PivotTable _pivot;

    internal PivotField(PivotTable pivot, string name)
    {
        _pivot = pivot;
        Name = name;
        CalculatedItems = new PivotCalculatedItemCollection(pivot, name);
    }

    /// <summary>The canonical source or calculated field name.</summary>
    public string Name { get; }

    /// <summary>
    /// Used as the failure text for every refused filter or sort edit, whatever the engine's actual
    /// reason.
    /// </summary>
    private string NotOnAxis => "field " + Name + " is not on the row or column axis";

    /// <summary>
    /// Only row and column fields are searched, first match by case-insensitive name. A field
    /// placed only on the filter axis, or not placed at all, yields null, so the filter, sort and
    /// group getters then read null.
    /// </summary>
    private Dictionary<string, object?>? AxisEntry()
    {
        Dictionary<string, object?> model = _pivot.Read();
        foreach (string key in new[] { "rowFields", "columnFields" })
        {
            List<object>? items = Calteto.Sheets.Internal.Json.List(model, key);
            if (items is null)
            {
                continue;
            }

            foreach (object item in items)
            {
                if (item is Dictionary<string, object?> map
                    && string.Equals(Name, Calteto.Sheets.Internal.Json.Str(map, "name"), StringComparison.OrdinalIgnoreCase))
                {
                    return map;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The visible items of the field, null when the engine reports no restriction.
    /// </summary>
    /// <remarks>
    /// Assigning null sends an empty list to the engine.
    /// </remarks>
    public IReadOnlyList<string>? VisibleItems
    {
        get
        {
            // A null array from the engine means no restriction. Null items inside it are read as
            // empty strings.
            string[]? visible = Calteto.Sheets.Internal.CaltetoNative.PivotItemFilter(_pivot.H, _pivot.S, _pivot.Index, Name);
            if (visible is null)
            {
                return null;
            }

            List<string> output = new(visible.Length);
            foreach (string item in visible)
            {
                output.Add(item ?? "");
            }

            return output;
        }
        set
        {
            // Null and an empty list reach the engine as the same empty array, so the two cannot
            // be told apart on the wire.
            List<string> visible = [];
            if (value is not null)
            {
                visible.AddRange(value);
            }

            _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.SetPivotItemFilter(_pivot.H, _pivot.S, _pivot.Index, Name, visible.ToArray()), "the item filter of field " + Name + " could not be set");
        }
    }

    /// <summary>The selected item of a report filter field.</summary>
    public string? PageItem
    {
        get => Calteto.Sheets.Internal.CaltetoNative.PivotPageFilter(_pivot.H, _pivot.S, _pivot.Index, Name);
        // A refused assignment is reported as the field not being a report filter.
        set => _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.SetPivotPageFilter(_pivot.H, _pivot.S, _pivot.Index, Name, value), "field " + Name + " is not a report filter");
    }

    /// <summary>The label filter, null for none.</summary>
    /// <remarks>Setting throws when the field is not on a row or column axis.</remarks>
    public PivotLabelFilter? LabelFilter
    {
        get
        {
            Dictionary<string, object?>? entry = AxisEntry();
            Dictionary<string, object?>? map = entry is null ? null : Calteto.Sheets.Internal.Json.Map(entry, "labelFilter");
            // A missing comparison value reads as an empty string.
            return map is null ? null : new PivotLabelFilter(
                PivotLabelFilterTypeExtensions.FromWire(Calteto.Sheets.Internal.Json.Str(map, "op")),
                Calteto.Sheets.Internal.Json.Str(map, "value") ?? "");
        }
        set => _pivot.Require(
            Calteto.Sheets.Internal.CaltetoNative.SetPivotLabelFilter(_pivot.H, _pivot.S, _pivot.Index, Name, value is null ? null : PivotLabelFilterTypeExtensions.Wire(value.Type), value?.Value),
            NotOnAxis);
    }

    /// <summary>
    /// The value filter over one value field's aggregate, null for none.
    /// </summary>
    /// <remarks>Setting throws when the field is not on a row or column axis.</remarks>
    public PivotValueFilter? ValueFilter
    {
        get
        {
            Dictionary<string, object?>? entry = AxisEntry();
            Dictionary<string, object?>? map = entry is null ? null : Calteto.Sheets.Internal.Json.Map(entry, "valueFilter");
            return map is null ? null : new PivotValueFilter(
                Calteto.Sheets.Internal.Json.Int(map, "dataField") ?? 0,
                PivotValueFilterTypeExtensions.FromWire(Calteto.Sheets.Internal.Json.Str(map, "op")),
                Calteto.Sheets.Internal.Json.Num(map, "value1") ?? 0,
                Calteto.Sheets.Internal.Json.Num(map, "value2") ?? 0);
        }
        set
        {
            // Written as a negated >= so that a NaN bound on either side is rejected too. For
            // example, Value 10 with Value2 20 passes, and Value 10 with Value2 5 throws.
            if (value is not null && value.Type == PivotValueFilterType.Between && !(value.Value2 >= value.Value))
            {
                throw new ArgumentException(
                    "a Between filter needs an upper bound (Value2) at or above its lower bound (Value)",
                    nameof(value));
            }

            // Clearing sends data field 0 with a null operator. For any type other than Between
            // the upper bound is sent as 0, whatever Value2 holds.
            _pivot.Require(
                value is null
                    ? Calteto.Sheets.Internal.CaltetoNative.SetPivotValueFilter(_pivot.H, _pivot.S, _pivot.Index, Name, 0, null, 0, 0)
                    : Calteto.Sheets.Internal.CaltetoNative.SetPivotValueFilter(_pivot.H, _pivot.S, _pivot.Index, Name, value.DataField, PivotValueFilterTypeExtensions.Wire(value.Type), value.Value, value.Type == PivotValueFilterType.Between ? value.Value2 : 0),
                NotOnAxis);
        }
    }

    /// <summary>The top or bottom N filter, null for none.</summary>
    /// <remarks>Setting throws when the field is not on a row or column axis.</remarks>
    public PivotTopNFilter? TopNFilter
    {
        get
        {
            Dictionary<string, object?>? entry = AxisEntry();
            Dictionary<string, object?>? map = entry is null ? null : Calteto.Sheets.Internal.Json.Map(entry, "topNFilter");
            return map is null ? null : new PivotTopNFilter(
                Calteto.Sheets.Internal.Json.Int(map, "dataField") ?? 0,
                Calteto.Sheets.Internal.Json.Num(map, "value") ?? 0,
                Calteto.Sheets.Internal.Json.IsTrue(map, "byPercent"),
                Calteto.Sheets.Internal.Json.IsTrue(map, "bottom"));
        }
        // Clearing is signalled with data field -1, unlike the value filter, which clears with 0.
        set => _pivot.Require(
            value is null
                ? Calteto.Sheets.Internal.CaltetoNative.SetPivotTopNFilter(_pivot.H, _pivot.S, _pivot.Index, Name, -1, 0, false, false)
                : Calteto.Sheets.Internal.CaltetoNative.SetPivotTopNFilter(_pivot.H, _pivot.S, _pivot.Index, Name, value.DataField, value.Value, value.ByPercent, value.Bottom),
            NotOnAxis);
    }

    /// <summary>Label order or value order over one value field's column.</summary>
    /// <remarks>
    /// Setting throws when the field is not on a row or column axis.
    /// </remarks>
    public PivotFieldSort? Sort
    {
        get
        {
            Dictionary<string, object?>? entry = AxisEntry();
            Dictionary<string, object?>? map = entry is null ? null : Calteto.Sheets.Internal.Json.Map(entry, "sort");
            if (map is null)
            {
                return null;
            }

            // A missing or negative data field index means label order, exposed as a null
            // ByDataField.
            int by = Calteto.Sheets.Internal.Json.Int(map, "byValueDataField") ?? -1;
            return new PivotFieldSort(Calteto.Sheets.Internal.Json.IsTrue(map, "ascending"), by < 0 ? null : by);
        }
        // Sort is encoded as -1 for none, 1 for ascending and 0 for descending. The data field is
        // -1 when sorting by label.
        set => _pivot.Require(
            Calteto.Sheets.Internal.CaltetoNative.SetPivotFieldSort(_pivot.H, _pivot.S, _pivot.Index, Name, value is null ? -1 : (value.Ascending ? 1 : 0), value?.ByDataField ?? -1),
            NotOnAxis);
    }

    /// <summary>The field's grouping, null while the field is not grouped.</summary>
    /// <remarks>
    /// A field that is not on a row or column axis reads as null.
    /// </remarks>
    public PivotFieldGroup? Group
    {
        get
        {
            Dictionary<string, object?>? entry = AxisEntry();
            Dictionary<string, object?>? map = entry is null ? null : Calteto.Sheets.Internal.Json.Map(entry, "group");
            if (map is null)
            {
                return null;
            }

            // Any kind other than "date", including a missing one, is read as a numeric group.
            // Missing bounds read as 0.
            if (Calteto.Sheets.Internal.Json.Str(map, "kind") != "date")
            {
                return new PivotFieldGroup
                {
                    Start = Calteto.Sheets.Internal.Json.Num(map, "start") ?? 0,
                    End = Calteto.Sheets.Internal.Json.Num(map, "end") ?? 0,
                    Interval = Calteto.Sheets.Internal.Json.Num(map, "interval") ?? 0,
                };
            }

            // Only the single "by" value is read, so DateParts always holds exactly one part here.
            return new PivotFieldGroup
            {
                DateParts = [PivotDateGroupByExtensions.FromWire(Calteto.Sheets.Internal.Json.Str(map, "by"))],
            };
        }
    }

    /// <summary>Group the field by date parts, with the engine's grouping rules.</summary>
    public void GroupByDate(params PivotDateGroupBy[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (parts.Length == 0)
        {
            throw new ArgumentException("give at least one date part", nameof(parts));
        }

        // Parts are joined with commas in the given order, with no de-duplication. For example,
        // two parts become "first,second", using each part's wire name.
        StringBuilder options = new();
        foreach (PivotDateGroupBy part in parts)
        {
            if (options.Length > 0)
            {
                options.Append(',');
            }

            options.Append(PivotDateGroupByExtensions.Wire(part));
        }

        _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotGroupFieldDate(_pivot.H, _pivot.S, _pivot.Index, Name, options.ToString()), "field " + Name + " cannot be grouped by date");
    }

    /// <summary>Group the field by number, from the start by the interval up to the end.</summary>
    /// <remarks>
    /// Throws when the interval is not positive, or the end is below the start.
    /// Throws as well when the engine refuses the grouping.
    /// </remarks>
    public void GroupByNumber(double start, double end, double interval)
    {
        // Negated so that NaN is rejected along with zero and negatives.
        if (!(interval > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(interval), interval, "the interval must be positive");
        }

        // End equal to start is accepted, giving a single interval. For example, start 0, end 100
        // and interval 10 pass on to the engine.
        if (end < start)
        {
            throw new ArgumentOutOfRangeException(nameof(end), end, "the end is below the start");
        }

        _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotGroupFieldNumeric(_pivot.H, _pivot.S, _pivot.Index, Name, start, end, interval), "field " + Name + " cannot be grouped by number");
    }

    /// <summary>Undo a grouping, throwing when the engine reports the field as not grouped.</summary>
    public void Ungroup() => _pivot.Require(Calteto.Sheets.Internal.CaltetoNative.PivotUngroupField(_pivot.H, _pivot.S, _pivot.Index, Name), "field " + Name + " is not grouped");

    /// <summary>The calculated items of this field.</summary>
    public PivotCalculatedItemCollection CalculatedItems { get; }
}

// ===================================================================================================== calculated

/// <summary>
/// The pivot's calculated fields, mutated in the engine's model, with changes
/// reported to the workbook.
/// </summary>
public sealed class PivotCalculatedFieldCollection : IReadOnlyList<PivotCalculatedField>
{
    private readonly PivotTable _pivot;

    internal PivotCalculatedFieldCollection(PivotTable pivot) => _pivot = pivot;

    /// <summary>
    /// Builds a snapshot of value records from one model read. Missing names or formulas become
    /// empty strings.
    /// </summary>
    private List<PivotCalculatedField> Current()
    {
        List<PivotCalculatedField> output = [];
        List<object>? items = Calteto.Sheets.Internal.Json.List(_pivot.Read(), "calculatedFields");
        if (items is not null)
        {
            foreach (object item in items)
            {
                if (item is Dictionary<string, object?> map)
                {
                    output.Add(new PivotCalculatedField(
                        Calteto.Sheets.Internal.Json.Str(map, "name") ?? "",
                        Calteto.Sheets.Internal.Json.Str(map, "formula") ?? ""));
                }
            }
        }

        return output;
    }

    /// <inheritdoc />
    public int Count => Current().Count;

    /// <inheritdoc />
    public PivotCalculatedField this[int index] => Current()[index];

    /// <summary>Add a calculated field. Throws when the engine rejects the name or the formula.</summary>
    public void Add(string name, string formula)
    {
        // Null or empty inputs are rejected before the engine is called.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(formula);
        // Any engine refusal is reported as ArgumentException carrying both the name and the
        // formula.
        if (!Calteto.Sheets.Internal.CaltetoNative.PivotAddCalculatedField(_pivot.H, _pivot.S, _pivot.Index, name, formula))
        {
            throw new ArgumentException("invalid calculated field: " + name + " = " + formula);
        }

        _pivot.Changed();
    }

    /// <summary>
    /// Remove a calculated field, true when one was removed.
    /// </summary>
    public bool Remove(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Nothing is reported to the workbook when no field was removed.
        bool removed = Calteto.Sheets.Internal.CaltetoNative.PivotRemoveCalculatedField(_pivot.H, _pivot.S, _pivot.Index, name);
        if (removed)
        {
            _pivot.Changed();
        }

        return removed;
    }

    /// <inheritdoc />
    public IEnumerator<PivotCalculatedField> GetEnumerator() => Current().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
