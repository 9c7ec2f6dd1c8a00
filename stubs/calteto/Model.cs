// A stand-in for the native calteto engine: its in-memory model.
//
// Adding state: declare `public sealed partial class Book` / `Sheet` / `Cell` in your own file and add
// public get/set properties (initialised to their defaults). ModelJson (System.Text.Json source
// generation) serializes them with everything else: files, deep copies (Model.Clone) and
// copy_sheet/combine_from pick them up without further work. Use [JsonIgnore] for runtime-only
// state (callbacks, caches); store JSON documents the library hands in as JsonNode/JsonObject.
//
// Writing an export (group them per area in Exports.<Area>.cs, `static unsafe class <Area>Exports`):
//   [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_zoom")]
//   public static int SheetZoom(long handle, int sheet, int* result)
//       => Abi.Run(handle, sheet, (book, s) => *result = s.View.Zoom);
// Abi.Run locks the workbook, maps exceptions to statuses (throw Fail.Api/Io/Formula) and keeps the
// message for calteto_last_error_message; Abi.In*/Out* read inputs and write results.
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Calteto.Engine;

/// <summary>The kind of a cell value; the numbers are the tags of the values block.</summary>
public enum Kind : byte { Blank = 0, Number = 1, Text = 2, Bool = 3, Error = 4 }

/// <summary>
/// A cell value: Num holds the number, the bool (1/0) or the error code (1 #NULL! … 7 #N/A,
/// 8 #GETTING_DATA, 9 #SPILL!, 14 #CALC!); Str holds the text.
/// </summary>
public readonly record struct Value(Kind Kind, double Num = 0, string? Str = null)
{
    public static readonly Value Blank = default;

    public static Value Of(double number) => new(Kind.Number, number);
    public static Value Of(string text) => new(Kind.Text, 0, text);
    public static Value Of(bool flag) => new(Kind.Bool, flag ? 1 : 0);
    public static Value Error(int code) => new(Kind.Error, code);

    /// <summary>A value from its wire tag (unknown tags read as blank).</summary>
    public static Value FromTag(byte tag, double num, string? str) => tag switch
    {
        1 => Of(num),
        2 => Of(str ?? ""),
        3 => Of(num != 0),
        4 => Error((int)num),
        _ => Blank,
    };

    public static readonly IReadOnlyDictionary<int, string> ErrorNames = new Dictionary<int, string>
    {
        [1] = "#NULL!", [2] = "#DIV/0!", [3] = "#VALUE!", [4] = "#REF!", [5] = "#NAME?", [6] = "#NUM!",
        [7] = "#N/A", [8] = "#GETTING_DATA", [9] = "#SPILL!", [14] = "#CALC!",
    };

    /// <summary>The plain (General) text of the value: invariant numbers, TRUE/FALSE, error names.</summary>
    [JsonIgnore]
    public string Display => Kind switch
    {
        Kind.Number => Num.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        Kind.Text => Str ?? "",
        Kind.Bool => Num != 0 ? "TRUE" : "FALSE",
        Kind.Error => ErrorNames.GetValueOrDefault((int)Num, "#VALUE!"),
        _ => "",
    };
}

/// <summary>One stored cell. For a formula cell, Value is the cached last result.</summary>
public sealed partial class Cell
{
    public Value Value { get; set; }

    /// <summary>Formula source without the leading '=', or null.</summary>
    public string? Formula { get; set; }

    /// <summary>Style id (0 = default style).</summary>
    public int Style { get; set; }

    /// <summary>A cell that holds nothing is dropped from the store (extend this if you add per-cell state).</summary>
    [JsonIgnore]
    public bool IsEmpty => Value.Kind == Kind.Blank && Formula is null && Style == 0 && NotesEmpty;
}

/// <summary>The view settings of one tab.</summary>
public sealed class SheetView
{
    public bool RightToLeft { get; set; }
    /// <summary>Tab colour token ("#AARRGGBB", "indexed:N", "theme:N:T") or null.</summary>
    public string? TabColor { get; set; }
    public string ViewType { get; set; } = "normal";
    public int Zoom { get; set; } = 100;
    public bool ShowGridlines { get; set; } = true;
    public bool ShowHeadings { get; set; } = true;
    public bool ShowZeros { get; set; } = true;
    public bool ShowFormulas { get; set; }
    public string ActiveCell { get; set; } = "A1";
    public string Selection { get; set; } = "A1";
    public int ScrollRow { get; set; }
    public int ScrollColumn { get; set; }
    public int FrozenRows { get; set; }
    public int FrozenColumns { get; set; }
    public int SplitRow { get; set; }
    public int SplitColumn { get; set; }
    public byte[]? Background { get; set; }
    public string? BackgroundFormat { get; set; }
}

/// <summary>One tab: a worksheet or a chart sheet (Type "chart").</summary>
public sealed partial class Sheet
{
    public string Name { get; set; } = "";
    /// <summary>Stable id of the tab within its workbook, never reused.</summary>
    public long RuntimeId { get; set; }
    /// <summary>"worksheet", "chart", "dialog", "macrosheet" or "intlMacrosheet".</summary>
    public string Type { get; set; } = "worksheet";
    /// <summary>0 visible, 1 hidden, 2 very hidden.</summary>
    public int Visibility { get; set; }
    /// <summary>The OOXML sheetId.</summary>
    public int SourceId { get; set; }
    public string UniqueId { get; set; } = "";
    public SheetView View { get; set; } = new();

    /// <summary>
    /// The cell store, keyed by <see cref="Key"/> (row-major order, so iteration goes row by row,
    /// column by column). Only non-empty cells are present.
    /// </summary>
    public SortedDictionary<long, Cell> Cells { get; set; } = new();

    public static long Key(int row, int col) => ((long)row << 14) | (uint)col;
    public static (int Row, int Col) Unkey(long key) => ((int)(key >> 14), (int)(key & 0x3FFF));

    public Cell? Find(int row, int col) => Cells.GetValueOrDefault(Key(row, col));

    /// <summary>The cell at (row, col), created when absent.</summary>
    public Cell Touch(int row, int col)
    {
        var key = Key(row, col);
        if (!Cells.TryGetValue(key, out var cell)) Cells[key] = cell = new Cell();
        return cell;
    }

    public Value ValueAt(int row, int col) => Find(row, col)?.Value ?? Value.Blank;

    /// <summary>Writes a value (dropping any formula); the one place a cell's value is written from outside.</summary>
    public void SetValue(int row, int col, Value value)
    {
        BreakArray(row, col);
        var cell = value.Kind == Kind.Blank ? Find(row, col) : Touch(row, col);
        if (cell is null) return;
        cell.Value = value;
        cell.Formula = null;
        cell.RichText = null;
        DropIfEmpty(row, col);
    }

    public void DropIfEmpty(int row, int col)
    {
        if (Find(row, col) is { IsEmpty: true }) Cells.Remove(Key(row, col));
    }

    /// <summary>The stored cells inside r1..r2 × c1..c2, row-major.</summary>
    public IEnumerable<(int Row, int Col, Cell Cell)> CellsIn(int r1, int c1, int r2, int c2)
    {
        foreach (var (key, cell) in Cells)
        {
            var (r, c) = Unkey(key);
            if (r > r2) yield break;
            if (r >= r1 && c >= c1 && c <= c2) yield return (r, c, cell);
        }
    }

    /// <summary>The bounding box of the stored cells, or null for an empty sheet.</summary>
    public (int R1, int C1, int R2, int C2)? UsedBounds()
    {
        if (Cells.Count == 0) return null;
        int r1 = int.MaxValue, c1 = int.MaxValue, r2 = -1, c2 = -1;
        foreach (var key in Cells.Keys)
        {
            var (r, c) = Unkey(key);
            r1 = Math.Min(r1, r); c1 = Math.Min(c1, c); r2 = Math.Max(r2, r); c2 = Math.Max(c2, c);
        }
        return (r1, c1, r2, c2);
    }
}

/// <summary>A workbook: its tabs and settings. Lock it (Abi.Run does) while touching it.</summary>
public sealed partial class Book
{
    public List<Sheet> Sheets { get; set; } = [];
    public int ActiveSheet { get; set; }
    public string Locale { get; set; } = "en-US";
    public bool Date1904 { get; set; }
    public int CalcMode { get; set; }
    public long NextRuntimeId { get; set; } = 1;
    public int NextSourceId { get; set; } = 1;

    /// <summary>The registry handle (not serialized).</summary>
    [JsonIgnore]
    public long Handle { get; set; }

    /// <summary>
    /// Called by every export that writes cell values, once per call, after the writes. The formula
    /// area implements <c>partial void OnCellsChanged(Sheet sheet)</c> (e.g. to recalculate).
    /// </summary>
    public void CellsChanged(Sheet sheet) => OnCellsChanged(sheet);

    partial void OnCellsChanged(Sheet sheet);

    /// <summary>A blank workbook with one empty worksheet "Sheet1".</summary>
    public static Book CreateBlank()
    {
        var book = new Book();
        book.AddSheet(new Sheet { Name = "Sheet1" }, 0);
        return book;
    }

    /// <summary>The tab at <paramref name="index"/>, or status 3.</summary>
    public Sheet SheetAt(int index) => index >= 0 && index < Sheets.Count
        ? Sheets[index]
        : throw Fail.Api($"sheet index {index} is out of range (the workbook has {Sheets.Count} tabs)");

    public int IndexOf(string name) => Sheets.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Gives the sheet fresh ids, inserts it at <paramref name="index"/> and returns the index.</summary>
    public int AddSheet(Sheet sheet, int index)
    {
        sheet.RuntimeId = NextRuntimeId++;
        sheet.SourceId = NextSourceId++;
        sheet.UniqueId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        ChangeTabs(() => Sheets.Insert(index, sheet));
        return index;
    }

    /// <summary>
    /// Changes the tab list and keeps the active tab and the sheet-scoped names with their sheets: the
    /// names of a removed tab go, and a removed active tab hands over to the tab now at its place.
    /// </summary>
    public void ChangeTabs(Action change)
    {
        var before = Sheets.ToList();
        change();
        var active = before.Count > 0 ? Sheets.IndexOf(before[ActiveSheet]) : 0;
        ActiveSheet = active >= 0 ? active : Math.Min(ActiveSheet, Sheets.Count - 1);
        Names.RemoveAll(n => n.Scope >= 0 && !Sheets.Contains(before[n.Scope]));
        foreach (var name in Names.Where(n => n.Scope >= 0)) name.Scope = Sheets.IndexOf(before[name.Scope]);
    }

    /// <summary>Fails with status 3 unless the name is a valid tab name unused by any tab but <paramref name="self"/>.</summary>
    public void CheckName(string? name, Sheet? self = null)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 31 || name.IndexOfAny(['[', ']', ':', '*', '?', '/', '\\']) >= 0
            || name[0] == '\'' || name[^1] == '\'')
            throw Fail.Api($"invalid sheet name '{name}': 1-31 characters, none of []:*?/\\, not starting or ending with '");
        var at = IndexOf(name);
        if (at >= 0 && Sheets[at] != self) throw Fail.Api($"a sheet named '{name}' already exists");
    }

    /// <summary>The name itself when unused, else "name (2)", "name (3)", … within 31 characters.</summary>
    public string UniqueName(string name)
    {
        if (IndexOf(name) < 0) return name;
        for (var n = 2; ; n++)
        {
            var suffix = $" ({n})";
            var candidate = name[..Math.Min(name.Length, 31 - suffix.Length)] + suffix;
            if (IndexOf(candidate) < 0) return candidate;
        }
    }

    /// <summary>
    /// Appends a deep copy of <paramref name="source"/>, a tab of <paramref name="from"/> (this
    /// workbook or another; the caller holds both locks, see Abi.Run2), under
    /// <paramref name="name"/>; returns the new index. Cross-workbook fix-ups (re-interning styles, …)
    /// belong here.
    /// </summary>
    public int AdoptSheet(Sheet source, string name, Book from)
    {
        var copy = Model.Clone(source);
        copy.Name = name;
        Engine.Styles.Adopt(this, from, copy);
        // Table names are unique in a workbook: a copied table whose name is taken becomes Name2, Name3, ….
        var taken = Sheets.Append(copy).SelectMany(s => s.Tables).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var table in copy.Tables.Where(t => ListObject.Find(this, t.Name) is not null))
        {
            var stem = table.Name;
            for (var n = 2; !taken.Add(table.Name = stem + n); n++) { }
        }
        return AddSheet(copy, Sheets.Count);
    }
}

/// <summary>The registry of open workbooks, keyed by a nonzero counter handle.</summary>
public static class Registry
{
    private static readonly Dictionary<long, Book> Books = [];
    private static long _next;

    public static long Add(Book book)
    {
        lock (Books)
        {
            book.Handle = ++_next;
            Books[book.Handle] = book;
            return book.Handle;
        }
    }

    public static Book Get(long handle)
    {
        lock (Books) return Books.GetValueOrDefault(handle) ?? throw Fail.Api($"unknown workbook handle {handle}");
    }

    public static void Remove(long handle)
    {
        lock (Books)
            if (!Books.Remove(handle)) throw Fail.Api($"unknown workbook handle {handle}");
    }
}

/// <summary>The one serialization mechanism of the model (files, deep copies).</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Book))]
[JsonSerializable(typeof(Sheet))]
public sealed partial class ModelJson : JsonSerializerContext;

public static class Model
{
    private static JsonTypeInfo Info<T>() => ModelJson.Default.GetTypeInfo(typeof(T))
        ?? throw new InvalidOperationException(typeof(T) + " is not part of ModelJson");

    public static byte[] ToJson<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Info<T>());

    public static T FromJson<T>(ReadOnlySpan<byte> json) => (T)(JsonSerializer.Deserialize(json, Info<T>())
        ?? throw Fail.Io("the model part is empty"));

    /// <summary>A deep copy through the model's JSON form.</summary>
    public static T Clone<T>(T value) => FromJson<T>(ToJson(value));
}

/// <summary>A1 helpers.</summary>
public static class Ref
{
    /// <summary>Column letters of a 0-based column (0 → "A").</summary>
    public static string Column(int col)
    {
        var s = "";
        for (col++; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
        return s;
    }

    public static string Cell(int row, int col) => Column(col) + (row + 1);

    /// <summary>Parses "B5" or "$B$5" to 0-based (row, col), or fails with status 3.</summary>
    public static (int Row, int Col) ParseCell(string text)
    {
        var t = text.Replace("$", "").ToUpperInvariant();
        int i = 0, col = 0, row = 0;
        while (i < t.Length && t[i] is >= 'A' and <= 'Z' && i < 3) col = col * 26 + (t[i++] - 'A' + 1);
        var digits = t[i..];
        if (col == 0 || col > 16384 || digits.Length == 0 || digits[0] == '0' || !digits.All(char.IsAsciiDigit)
            || !int.TryParse(digits, out row) || row > 1048576)
            throw Fail.Api($"'{text}' is not an A1 cell reference");
        return (row - 1, col - 1);
    }

    /// <summary>Fails with status 3 unless the text is a space-separated list of A1 cells or areas.</summary>
    public static void CheckSqref(string sqref)
    {
        var areas = sqref.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (areas.Length == 0) throw Fail.Api("empty selection");
        foreach (var area in areas)
            foreach (var corner in area.Split(':')) ParseCell(corner);
    }
}
