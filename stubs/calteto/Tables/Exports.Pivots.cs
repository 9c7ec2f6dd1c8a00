// A stand-in for the native calteto engine: the pivot table exports. Each change edits the pivot's model JSON;
// a refused change answers the result byte 0 (status 0), as the library expects.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static unsafe class PivotExports
{
    static Pivot? At(Sheet s, int index) => index >= 0 && index < s.Pivots.Count ? s.Pivots[index] : null;

    /// <summary>Runs a change on a pivot; the result byte is 0 when the index names no pivot or the change refuses.</summary>
    static int Change(long handle, int sheet, int index, byte* result, Func<Pivot, bool> change)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, At(s, index) is { } p && change(p)));

    static string? Key(string? area) => area switch
    {
        "row" => "rowFields", "column" => "columnFields", "page" => "filterFields", "data" => "dataFields", _ => null,
    };

    /// <summary>The entry at <paramref name="position"/> of an area, or null.</summary>
    static JsonObject? Entry(Pivot p, string? area, int position, bool data = false) =>
        Key(area) is { } key && (data || key != "dataFields") && position >= 0 && position < p.Area(key).Count ? p.Area(key)[position]!.AsObject() : null;

    static void Set(JsonObject entry, string key, JsonNode? value)
    {
        if (value is null) entry.Remove(key);
        else entry[key] = value;
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_pivot_table")]
    public static int AddPivotTable(long handle, int sheet, byte* name, nuint nameLen, byte* location, nuint locationLen, byte* source, nuint sourceLen)
        => Abi.Run(handle, sheet, (book, s) =>
            s.Pivots.Add(Pivot.Create(book, s, Abi.InStr(name, nameLen), Abi.InStr(location, locationLen), Abi.InStr(source, sourceLen))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_count")]
    public static int PivotCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Pivots.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_index_by_name")]
    public static int PivotIndexByName(long handle, int sheet, byte* name, nuint nameLen, int* result)
        => Abi.Run(handle, sheet, (_, s) => *result = s.Pivots.FindIndex(p => p.Name == Abi.InStr(name, nameLen)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_info")]
    public static int PivotInfo(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, At(s, index)?.Model));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_name")]
    public static int PivotName(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, At(s, index)?.Name));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_location")]
    public static int PivotLocation(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, (string?)At(s, index)?.Model["location"]));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_source")]
    public static int PivotSource(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, At(s, index)?.SourceRef));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_refresh")]
    public static int PivotRefresh(long handle, int sheet, int index, int* result)
        => Abi.Run(handle, sheet, (book, s) => *result = At(s, index)?.Refresh(book, s) ?? -1);

    /// <summary>Appends a source field to the row, column or page area; refused when unknown or already placed.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_add_field")]
    public static int PivotAddField(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* area, nuint areaLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var name = p.Field(Abi.InStr(field, fieldLen));
            var key = Key(Abi.InStr(area, areaLen));
            if (name is null || key is null or "dataFields" || new[] { "rowFields", "columnFields", "filterFields" }
                    .Any(k => p.Entries(k).Any(e => (string)e["name"]! == name))) return false;
            var entry = new JsonObject { ["name"] = name, ["sourceIndex"] = p.SourceFields.IndexOf(name) };
            if (key != "filterFields") entry["showSubtotals"] = true;
            p.Area(key).Add((JsonNode)entry);
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_remove_field")]
    public static int PivotRemoveField(long handle, int sheet, int index, byte* area, nuint areaLen, int position, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var key = Key(Abi.InStr(area, areaLen));
            if (key is null || position < 0 || position >= p.Area(key).Count) return false;
            p.Area(key).RemoveAt(position);
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_move_field")]
    public static int PivotMoveField(long handle, int sheet, int index, byte* area, nuint areaLen, int from, int to, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var key = Key(Abi.InStr(area, areaLen));
            if (key is null || from < 0 || to < 0 || from >= p.Area(key).Count || to >= p.Area(key).Count) return false;
            var entry = p.Area(key)[from];
            p.Area(key).RemoveAt(from);
            p.Area(key).Insert(to, entry);
            return true;
        });

    static readonly Dictionary<string, string> Aggregations = new()
    {
        ["sum"] = "Sum", ["count"] = "Count", ["average"] = "Average", ["max"] = "Max", ["min"] = "Min", ["product"] = "Product",
        ["countNums"] = "Count", ["stdDev"] = "StdDev", ["stdDevp"] = "StdDevp", ["var"] = "Var", ["varp"] = "Varp",
    };

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_add_data_field")]
    public static int PivotAddDataField(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* aggregation, nuint aggregationLen,
        byte* customName, nuint customNameLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var name = p.Field(Abi.InStr(field, fieldLen), calculated: true);
            var function = Abi.InStr(aggregation, aggregationLen) ?? "sum";
            if (name is null || !Aggregations.TryGetValue(function, out var word)) return false;
            var custom = Abi.InStr(customName, customNameLen);
            var source = p.SourceFields.IndexOf(name);
            p.Area("dataFields").Add((JsonNode)new JsonObject
            {
                ["name"] = name, ["sourceIndex"] = source >= 0 ? source : p.SourceFields.Count + p.Entries("calculatedFields").ToList().FindIndex(c => (string)c["name"]! == name),
                ["aggregation"] = function, ["customName"] = custom, ["displayName"] = custom ?? $"{word} of {name}",
            });
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_set_field_caption")]
    public static int PivotSetFieldCaption(long handle, int sheet, int index, byte* area, nuint areaLen, int position, byte* caption, nuint captionLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            if (Entry(p, Abi.InStr(area, areaLen), position) is not { } entry) return false;
            Set(entry, "caption", Abi.InStr(caption, captionLen));
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_set_field_subtotals")]
    public static int PivotSetFieldSubtotals(long handle, int sheet, int index, byte* area, nuint areaLen, int position, byte show, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            if (Abi.InStr(area, areaLen) == "page" || Entry(p, Abi.InStr(area, areaLen), position) is not { } entry) return false;
            entry["showSubtotals"] = show != 0;
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_set_grand_totals")]
    public static int PivotSetGrandTotals(long handle, int sheet, int index, byte grandTotalRow, byte grandTotalColumn, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            (p.Model["grandTotalRow"], p.Model["grandTotalColumn"]) = (grandTotalRow != 0, grandTotalColumn != 0);
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_set_grand_total_caption")]
    public static int PivotSetGrandTotalCaption(long handle, int sheet, int index, byte* caption, nuint captionLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            Set(p.Model, "grandTotalCaption", Abi.InStr(caption, captionLen));
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_set_layout")]
    public static int PivotSetLayout(long handle, int sheet, int index, byte* layout, nuint layoutLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var token = Abi.InStr(layout, layoutLen);
            if (token is not ("compact" or "outline" or "tabular")) return false;
            p.Model["layout"] = token;
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_style")]
    public static int SetPivotStyle(long handle, int sheet, int index, byte* name, nuint nameLen, byte rowHeaders, byte colHeaders, byte rowStripes,
        byte colStripes, byte lastColumn, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var style = Abi.InStr(name, nameLen);
            Set(p.Model, "style", style is null ? null : new JsonObject
            {
                ["name"] = style, ["showRowHeaders"] = rowHeaders != 0, ["showColHeaders"] = colHeaders != 0,
                ["showRowStripes"] = rowStripes != 0, ["showColStripes"] = colStripes != 0, ["showLastColumn"] = lastColumn != 0,
            });
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_show_data_as")]
    public static int SetPivotShowDataAs(long handle, int sheet, int index, int position, byte* mode, nuint modeLen, byte* baseField, nuint baseFieldLen,
        byte* baseItem, nuint baseItemLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            if (Entry(p, "data", position, data: true) is not { } entry) return false;
            Set(entry, "showDataAs", Abi.InStr(mode, modeLen));
            Set(entry, "baseField", Abi.InStr(baseField, baseFieldLen));
            Set(entry, "baseItem", Abi.InStr(baseItem, baseItemLen));
            return true;
        });

    // ---------- item, page, label, value and top-N filters; sorting ----------

    /// <summary>NULL when the field shows every item, else the visible items.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_item_filter")]
    public static int PivotItemFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (At(s, index) is { } p && p.Model["itemFilters"]![p.Field(Abi.InStr(field, fieldLen)) ?? ""] is JsonArray visible)
            Abi.OutStrings(result, visible.Select(v => (string?)v).ToList());
        else Abi.OutNull(result);
    });

    /// <summary>An empty list lifts the restriction.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_item_filter")]
    public static int SetPivotItemFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* visible, nuint visibleLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            if (p.Field(Abi.InStr(field, fieldLen)) is not { } name) return false;
            var items = Abi.InStrings(visible, visibleLen);
            Set(p.Model["itemFilters"]!.AsObject(), name, items.Length == 0 ? null : new JsonArray(items.Select(i => (JsonNode?)(i ?? "")).ToArray()));
            return true;
        });

    static JsonObject? PageEntry(Pivot p, string? field) => p.Entries("filterFields")
        .FirstOrDefault(e => ((string)e["name"]!).Equals(field, StringComparison.OrdinalIgnoreCase));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_page_filter")]
    public static int PivotPageFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, At(s, index) is { } p ? (string?)PageEntry(p, Abi.InStr(field, fieldLen))?["selected"] : null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_page_filter")]
    public static int SetPivotPageFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* item, nuint itemLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            if (PageEntry(p, Abi.InStr(field, fieldLen)) is not { } entry) return false;
            Set(entry, "selected", Abi.InStr(item, itemLen));
            return true;
        });

    /// <summary>Runs a change on the row or column axis entry of a field; refused when the field is on neither.</summary>
    static int AxisChange(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* result, Func<Pivot, JsonObject, bool> change)
    {
        var name = Abi.InStr(field, fieldLen);
        return Change(handle, sheet, index, result, p => p.AxisEntry(name) is { } entry && change(p, entry));
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_label_filter")]
    public static int SetPivotLabelFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* op, nuint opLen, byte* value, nuint valueLen, byte* result)
        => AxisChange(handle, sheet, index, field, fieldLen, result, (_, entry) =>
        {
            var token = Abi.InStr(op, opLen);
            if (token is not (null or "beginsWith" or "contains" or "equals" or "endsWith")) return false;
            Set(entry, "labelFilter", token is null ? null : new JsonObject { ["op"] = token, ["value"] = Abi.InStr(value, valueLen) ?? "" });
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_value_filter")]
    public static int SetPivotValueFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, int dataField, byte* op, nuint opLen, double v1, double v2, byte* result)
        => AxisChange(handle, sheet, index, field, fieldLen, result, (_, entry) =>
        {
            var token = Abi.InStr(op, opLen);
            if (token is not (null or "ge" or "gt" or "le" or "lt" or "eq" or "ne" or "between")) return false;
            Set(entry, "valueFilter", token is null ? null : new JsonObject { ["dataField"] = dataField, ["op"] = token, ["value1"] = v1, ["value2"] = v2 });
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_top_n_filter")]
    public static int SetPivotTopNFilter(long handle, int sheet, int index, byte* field, nuint fieldLen, int dataField, double value, byte byPercent, byte bottom, byte* result)
        => AxisChange(handle, sheet, index, field, fieldLen, result, (_, entry) =>
        {
            Set(entry, "topNFilter", dataField < 0 ? null
                : new JsonObject { ["dataField"] = dataField, ["value"] = value, ["byPercent"] = byPercent != 0, ["bottom"] = bottom != 0 });
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_pivot_field_sort")]
    public static int SetPivotFieldSort(long handle, int sheet, int index, byte* field, nuint fieldLen, int ascending, int byValueDataField, byte* result)
        => AxisChange(handle, sheet, index, field, fieldLen, result, (_, entry) =>
        {
            Set(entry, "sort", ascending < 0 ? null : new JsonObject { ["ascending"] = ascending != 0, ["byValueDataField"] = byValueDataField });
            return true;
        });

    // ---------- grouping ----------

    /// <summary>Whether every value of the field in the source is a number (dates are serials).</summary>
    static bool Numeric(Book book, Sheet s, Pivot p, JsonObject entry)
    {
        var column = p.SourceFields.IndexOf((string)entry["name"]!);
        return Pivot.Load(book, s, p.SourceRef) is { } source && column >= 0
            && source.Records.All(r => r[column].Kind is Kind.Number or Kind.Blank);
    }

    static readonly string[] DateParts = ["years", "quarters", "months", "days", "hours", "minutes", "seconds"];

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_group_field_date")]
    public static int PivotGroupFieldDate(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* by, nuint byLen, byte* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var parts = (Abi.InStr(by, byLen) ?? "").Split(',');
            var entry = At(s, index)?.AxisEntry(Abi.InStr(field, fieldLen));
            var ok = entry is not null && parts.All(DateParts.Contains) && Numeric(book, s, s.Pivots[index], entry);
            if (ok) entry!["group"] = new JsonObject
            {
                ["kind"] = "date", ["by"] = parts[0], ["parts"] = new JsonArray(parts.Select(x => (JsonNode)x).ToArray()),
            };
            Abi.OutFlag(result, ok);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_group_field_numeric")]
    public static int PivotGroupFieldNumeric(long handle, int sheet, int index, byte* field, nuint fieldLen, double start, double end, double interval, byte* result)
        => Abi.Run(handle, sheet, (book, s) =>
        {
            var entry = At(s, index)?.AxisEntry(Abi.InStr(field, fieldLen));
            var ok = entry is not null && interval > 0 && end >= start && Numeric(book, s, s.Pivots[index], entry);
            if (ok) entry!["group"] = new JsonObject { ["kind"] = "numeric", ["start"] = start, ["end"] = end, ["interval"] = interval };
            Abi.OutFlag(result, ok);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_ungroup_field")]
    public static int PivotUngroupField(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* result)
        => AxisChange(handle, sheet, index, field, fieldLen, result, (_, entry) => entry.Remove("group"));

    // ---------- calculated fields and items ----------

    /// <summary>The formula as given, or null when it does not parse or names something <paramref name="known"/> rejects.</summary>
    static string? Formula(string? text, Func<string, bool> known)
    {
        var formula = (text ?? "").TrimStart('=');
        try
        {
            Calc.Parse(formula);
            return Formulas.FormulaText.Names(formula).All(n => n.Sheet is null && known(n.Name)) ? text : null;
        }
        catch (Exception) { return null; }
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_add_calculated_field")]
    public static int PivotAddCalculatedField(long handle, int sheet, int index, byte* name, nuint nameLen, byte* formula, nuint formulaLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var text = Abi.InStr(name, nameLen);
            if (string.IsNullOrWhiteSpace(text) || p.Field(text, calculated: true) is not null
                || Formula(Abi.InStr(formula, formulaLen), n => p.Field(n, calculated: true) is not null) is not { } body) return false;
            p.Area("calculatedFields").Add((JsonNode)new JsonObject { ["name"] = text, ["formula"] = body });
            return true;
        });

    /// <summary>Removes a calculated field and the data fields that show it.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_remove_calculated_field")]
    public static int PivotRemoveCalculatedField(long handle, int sheet, int index, byte* name, nuint nameLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var text = Abi.InStr(name, nameLen);
            var found = p.Entries("calculatedFields").FirstOrDefault(c => ((string)c["name"]!).Equals(text, StringComparison.OrdinalIgnoreCase));
            if (found is null) return false;
            p.Area("calculatedFields").Remove(found);
            foreach (var data in p.Entries("dataFields").Where(d => (string)d["name"]! == (string)found["name"]!).ToList()) p.Area("dataFields").Remove(data);
            return true;
        });

    static JsonObject? CalculatedItem(Pivot p, string? field, string? name) => p.Entries("calculatedItems").FirstOrDefault(c =>
        ((string)c["field"]!).Equals(field, StringComparison.OrdinalIgnoreCase) && ((string)c["name"]!).Equals(name, StringComparison.OrdinalIgnoreCase));

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_add_calculated_item")]
    public static int PivotAddCalculatedItem(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* name, nuint nameLen, byte* formula, nuint formulaLen, byte* result)
        => Change(handle, sheet, index, result, p =>
        {
            var (column, text) = (p.Field(Abi.InStr(field, fieldLen)), Abi.InStr(name, nameLen));
            if (column is null || string.IsNullOrWhiteSpace(text) || CalculatedItem(p, column, text) is not null
                || Formula(Abi.InStr(formula, formulaLen), _ => true) is not { } body) return false;
            p.Area("calculatedItems").Add((JsonNode)new JsonObject { ["field"] = column, ["name"] = text, ["formula"] = body });
            return true;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_pivot_remove_calculated_item")]
    public static int PivotRemoveCalculatedItem(long handle, int sheet, int index, byte* field, nuint fieldLen, byte* name, nuint nameLen, byte* result)
        => Change(handle, sheet, index, result, p =>
            CalculatedItem(p, Abi.InStr(field, fieldLen), Abi.InStr(name, nameLen)) is { } item && p.Area("calculatedItems").Remove(item));
}
