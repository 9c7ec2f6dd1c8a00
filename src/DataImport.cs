using System.Collections;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Calteto.Sheets;

// Materializes a sequence of records (anonymous types, records, POCOs, dictionaries) into a starting cell,
// through the existing SetValues path.
internal static class DataImport
{
    // Boxed rows per SetValues call. Each chunk routes through SetValues exactly like a single call;
    // chunking only bounds peak memory.
    private const int ChunkRows = 5000;

    // Nanoseconds per day; the time of day's ticks (100 ns each) are divided by it to get the day fraction.
    private const double NanosPerDay = 86_400_000_000_000.0;

    internal static int ImportInto<T>(Sheet sheet, int startRow, int startCol,
        IEnumerable<T> items, ImportOptions? options)
    {
        if (items is null) throw new CaltetoException("items list must not be null");
        // The input is materialized once. Indexing the first element, the uniform-type check and
        // the row loop then all see the same elements, and a lazy sequence is enumerated only
        // once.
        var rows = items as IReadOnlyList<T> ?? items.ToList();
        var opts = options ?? ImportOptions.Default;
        List<Prop>? props;
        string[] labels;
        int cols;
        if (rows.Count > 0)
        {
            Dictionary<string, Prop> discovered;
            // The first element alone picks the path. A null first element is not a dictionary, so
            // it reaches RequireUniformType, which rejects it.
            if (IsDictionary(rows[0]!))
            {
                // Columns are the union of keys over all elements, in first-seen order. An element
                // lacking a key gets an empty cell there.
                discovered = DictionaryKeys(rows);
            }
            else
            {
                // This is an exact runtime-type match: a subclass instance or a null element after
                // the first is rejected.
                Type type = RequireUniformType(rows);
                RequireRowType(type);
                discovered = Discover(type, rows[0]);
            }
            props = Select(discovered, opts.Columns?.ToArray());
            cols = props.Count;
            labels = ResolveLabels(opts.ColumnLabels?.ToArray(), props, cols);
        }
        else
        {
            // Empty input: columns cannot be discovered, but the header row may still be asked for. Column
            // selection stays unchecked (there is no row to discover from).
            props = null;
            // With no rows, header labels come from ColumnLabels, else from Columns, else nothing.
            // Without either, nothing is written and 0 is returned.
            labels = (opts.ColumnLabels ?? opts.Columns)?.ToArray() ?? Array.Empty<string>();
            cols = labels.Length;
        }

        bool headers = opts.Headers;
        var matrix = new List<CellValue[]>();
        // The header is row 0 of the matrix, so chunk offsets below already count it.
        if (headers && cols > 0)
        {
            var head = new CellValue[cols];
            for (int c = 0; c < cols; c++) head[c] = CellValue.Of(labels[c]);
            matrix.Add(head);
        }

        if (props is not null && cols > 0)
        {
            // Dates count from the workbook's own epoch, 1900 or 1904.
            bool date1904 = sheet.Workbook.Date1904;
            foreach (var item in rows)
            {
                var row = new CellValue[cols];
                // The item is non-null here: both discovery paths throw on null elements.
                for (int c = 0; c < cols; c++) row[c] = ToCellValue(props[c].Reader(item!), date1904);
                matrix.Add(row);
            }
        }

        // The sheet is left untouched when there is no column or no row to write.
        if (matrix.Count == 0 || cols == 0) return 0;

        int total = matrix.Count;
        // Example: 12001 matrix rows are written as blocks of 5000, 5000 and 2001, at startRow,
        // startRow + 5000 and startRow + 10000.
        for (int off = 0; off < total; off += ChunkRows)
        {
            int n = Math.Min(ChunkRows, total - off);
            var block = new CellValue[n, cols];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < cols; c++) block[r, c] = matrix[off + r][c];
            // Range ends are inclusive, hence the -1 on the last row and column.
            sheet.GetRange(startRow + off, startCol, startRow + off + n - 1, startCol + cols - 1)
                 .SetValues(block);
        }

        var style = opts.HeaderStyle;
        // The style covers the header row only. cols > 0 holds here, since the early return above
        // handled zero columns.
        if (headers && style is not null)
            sheet.GetRange(startRow, startCol, startRow, startCol + cols - 1).Style = style;

        // The count includes the header row when one was written.
        return total;
    }

    // ---- shape analysis ------------------------------------------------------------------------

    // A dictionary element is its own shape (no type discovery): either a non-generic IDictionary, whose keys
    // are rendered through ToString(), or an IDictionary<string, object>.
    private static bool IsDictionary(object o) =>
        o is IDictionary || o is IDictionary<string, object?>;

    private static Dictionary<string, Prop> DictionaryKeys<T>(IReadOnlyList<T> items)
    {
        var result = new Dictionary<string, Prop>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
        {
            object? o = items[i];
            // A type implementing both interfaces, as Dictionary<string, object?> does, takes the
            // non-generic branch, so its keys go through ToString().
            if (o is IDictionary<string, object?> typed && o is not IDictionary)
            {
                foreach (string key in typed.Keys)
                    result.TryAdd(key, new Prop(key, ReadKey(key)));
            }
            else if (o is IDictionary dict)
            {
                foreach (object key in dict.Keys)
                {
                    // Keys rendering to the same text share one column, and FindKey reads the
                    // first entry with that text.
                    string name = key.ToString() ?? string.Empty;
                    result.TryAdd(name, new Prop(name, ReadKey(name)));
                }
            }
            else
            {
                throw new CaltetoException(
                    $"all elements must be dictionaries (element {i} is {(o is null ? "null" : o.GetType().FullName)})");
            }
        }
        return result;
    }

    /// <summary>
    /// A missing key yields null, which becomes an empty cell.
    /// </summary>
    private static Func<object, object?> ReadKey(string name) => obj => obj switch
    {
        IDictionary<string, object?> typed when obj is not IDictionary =>
            typed.TryGetValue(name, out object? v) ? v : null,
        IDictionary dict => FindKey(dict, name),
        _ => null,
    };

    private static object? FindKey(IDictionary dict, string name)
    {
        // Each read is a linear scan of the entries, so cost grows with key count times rows.
        foreach (DictionaryEntry entry in dict)
            if ((entry.Key.ToString() ?? string.Empty) == name) return entry.Value;
        return null;
    }

    // Scalar and collection types are rejected outright: plain values are written with CellRange.SetValues.
    private static void RequireRowType(Type type)
    {
        // Dictionaries and other collections fall under IEnumerable here, as does string.
        bool scalarLike =
            type.IsPrimitive || type.IsEnum || type.IsArray ||
            type == typeof(string) || type == typeof(decimal) || type == typeof(BigInteger) ||
            type == typeof(DateTime) || type == typeof(DateOnly) || type == typeof(TimeOnly) ||
            type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) ||
            typeof(IEnumerable).IsAssignableFrom(type);
        if (scalarLike)
            throw new CaltetoException(
                $"cannot import elements of type {type.FullName}: each element must be a record, an object " +
                "with public properties or fields, or a dictionary; write plain values with CellRange.SetValues");
    }

    private static Type RequireUniformType<T>(IReadOnlyList<T> items)
    {
        object? first = items[0];
        if (first is null) throw new CaltetoException("first element is null; cannot infer the row type");
        Type type = first.GetType();
        for (int i = 1; i < items.Count; i++)
        {
            object? it = items[i];
            if (it is null || it.GetType() != type)
                throw new CaltetoException(
                    $"all elements must be of type {type.FullName} " +
                    $"(element {i} is {(it is null ? "null" : it.GetType().FullName)})");
        }
        return type;
    }

    // ---- type discovery ------------------------------------------------------------------------

    // Dictionary elements are checked first: a dictionary also exposes public read properties, which
    // would otherwise be treated as record properties.
    private static Dictionary<string, Prop> Discover(Type type, object? first)
    {
        var result = new Dictionary<string, Prop>(StringComparer.Ordinal);

        if (first is IDictionary<string, object?> typed && first is not IDictionary)
        {
            foreach (string key in typed.Keys)
                result.TryAdd(key, new Prop(key, obj =>
                    ((IDictionary<string, object?>)obj).TryGetValue(key, out object? v) ? v : null));
            return result;
        }
        if (first is IDictionary dict)
        {
            foreach (object key in dict.Keys)
            {
                string name = key.ToString() ?? string.Empty;
                // A duplicate rendered name keeps the first key, and the reader looks up the
                // original key object rather than its text.
                if (result.ContainsKey(name)) continue;
                result[name] = new Prop(name, obj =>
                    ((IDictionary)obj).Contains(key) ? ((IDictionary)obj)[key] : null);
            }
            return result;
        }

        if (IsRecord(type))
        {
            // Record columns keep metadata-token order instead of the name order used for plain
            // classes. Assignment lets a later property with the same name replace an earlier one.
            foreach (PropertyInfo p in PublicProperties(type).OrderBy(p => p.MetadataToken))
                result[p.Name] = new Prop(p.Name, obj => GetProperty(p, obj));
            return result;
        }

        // Plain class (POCO): properties are ordered by Name with Ordinal comparison.
        var props = PublicProperties(type).OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
        if (props.Count > 0)
        {
            foreach (PropertyInfo p in props)
                result.TryAdd(p.Name, new Prop(p.Name, obj => GetProperty(p, obj)));
            return result;
        }

        // No public properties: public fields, excluding compiler-generated ones.
        foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken))
        {
            // Public compiler-generated fields are skipped, so only declared fields become
            // columns.
            if (f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
            result.TryAdd(f.Name, new Prop(f.Name, obj => GetField(f, obj)));
        }
        return result;
    }

    private static IEnumerable<PropertyInfo> PublicProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
            p.CanRead && p.GetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0);

    // A type counts as a record when it has a compiler-generated PrintMembers(StringBuilder) method.
    private static bool IsRecord(Type type)
    {
        MethodInfo? printMembers = type.GetMethod("PrintMembers",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { typeof(System.Text.StringBuilder) }, null);
        // Both the signature and the attribute are required, so a hand-written PrintMembers does
        // not make a type a record.
        return printMembers != null && printMembers.IsDefined(typeof(CompilerGeneratedAttribute), false);
    }

    // Without Columns, every discovered member in discovery order; with Columns given, the explicit column
    // list in given order (unknown names rejected) instead.
    private static List<Prop> Select(Dictionary<string, Prop> discovered, string[]? columns)
    {
        if (columns is null) return discovered.Values.ToList();
        var selected = new List<Prop>(columns.Length);
        foreach (string name in columns)
        {
            // A null name is rejected. A repeated name is accepted and produces a repeated column.
            if (name is null || !discovered.TryGetValue(name, out Prop? p))
                throw new CaltetoException(
                    $"unknown column '{name ?? "null"}'; available: [{string.Join(", ", discovered.Keys)}]");
            selected.Add(p);
        }
        return selected;
    }

    private static string[] ResolveLabels(string[]? columnLabels, List<Prop> included, int cols)
    {
        if (columnLabels is null)
        {
            var names = new string[cols];
            for (int i = 0; i < cols; i++) names[i] = included[i].Name;
            return names;
        }
        // Labels must match the selected columns one to one. With Columns given, that means the
        // length of Columns.
        if (columnLabels.Length != cols)
            throw new CaltetoException(
                $"columnLabels length {columnLabels.Length} does not match column count {cols}");
        return columnLabels;
    }

    // ---- value mapping -------------------------------------------------------------------------

    // Null becomes an empty cell; booleans, numbers and dates map to their cell values; everything else
    // falls back to text via ToString().
    internal static CellValue ToCellValue(object? v, bool date1904) => v switch
    {
        null => CellValue.Empty,
        bool b => CellValue.Of(b),
        Enum => CellValue.Of(v.ToString() ?? string.Empty), // the enum name
        byte or sbyte or short or ushort or int or uint or long or ulong
            or float or double or decimal => CellValue.Of(Convert.ToDouble(v, CultureInfo.InvariantCulture)),
        BigInteger bi => CellValue.Of((double)bi),
        DateOnly d => CellValue.Of(Serial(d, date1904)),
        DateTime dt => CellValue.Of(Serial(dt, date1904)),
        DateTimeOffset dto => CellValue.Of(Serial(dto.LocalDateTime, date1904)), // local time
        string s => CellValue.Of(s),
        _ => CellValue.Of(v.ToString() ?? string.Empty), // TimeOnly, TimeSpan, object fallback
    };

    internal static double Serial(DateOnly d, bool date1904) => d.DayNumber - DateSerial.Epoch(date1904).DayNumber;

    /// <summary>
    /// The time of day becomes a fraction of a day, so noon adds 0.5. Sub-second ticks are kept,
    /// unlike DateSerial.Of.
    /// </summary>
    internal static double Serial(DateTime dt, bool date1904) =>
        (DateOnly.FromDateTime(dt).DayNumber - DateSerial.Epoch(date1904).DayNumber) + dt.TimeOfDay.Ticks * 100L / NanosPerDay;

    private static object? GetProperty(PropertyInfo p, object target)
    {
        try { return p.GetValue(target); }
        catch (TargetInvocationException e)
        {
            // The getter's own exception is passed on as the inner exception, not the reflection
            // wrapper.
            throw new CaltetoException($"failed to read property '{p.Name}'", e.InnerException ?? e);
        }
    }

    private static object? GetField(FieldInfo f, object target)
    {
        // Only FieldAccessException is wrapped; other failures propagate as they are.
        try { return f.GetValue(target); }
        catch (FieldAccessException e) { throw new CaltetoException($"failed to read field '{f.Name}'", e); }
    }

    // A member name paired with the delegate that reads it from an element.
    private sealed record Prop(string Name, Func<object, object?> Reader);
}
