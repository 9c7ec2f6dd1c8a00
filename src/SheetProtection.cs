using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>Sheet protection options controlling which operations users may still perform while protection is active.</summary>
/// <param name="SelectLockedCells">When <c>true</c>, active cells within locked cells may be selected.</param>
/// <param name="SelectUnlockedCells">When <c>true</c>, active cells within unlocked cells may be selected.</param>
/// <param name="FormatCells">When <c>true</c>, cell formatting commands are permitted.</param>
/// <param name="FormatColumns">When <c>true</c>, column formatting commands are permitted.</param>
/// <param name="FormatRows">When <c>true</c>, row formatting commands are permitted.</param>
/// <param name="InsertColumns">When <c>true</c>, column insertion is permitted.</param>
/// <param name="InsertRows">When <c>true</c>, row insertion is permitted.</param>
/// <param name="InsertHyperlinks">When <c>true</c>, hyperlink insertion is permitted.</param>
/// <param name="DeleteColumns">When <c>true</c>, column deletion is permitted.</param>
/// <param name="DeleteRows">When <c>true</c>, row deletion is permitted.</param>
/// <param name="Sort">When <c>true</c>, sorting commands are permitted.</param>
/// <param name="AutoFilter">When <c>true</c>, AutoFilter use is permitted.</param>
/// <param name="PivotTables">When <c>true</c>, pivot-table operations are permitted.</param>
/// <param name="Objects">When <c>true</c>, object manipulation is permitted.</param>
/// <param name="Scenarios">When <c>true</c>, scenario editing is permitted.</param>
public sealed record SheetProtection
{
    /// <summary>Sensible defaults: locked and unlocked cells stay selectable, nothing else is granted.</summary>
    public static SheetProtection Default { get; } = new();

    /// <summary>
    /// Selection stays allowed by default, so Default and a bare new() only let users move between
    /// cells while protection is on.
    /// </summary>
    public bool SelectLockedCells { get; init; } = true;
    public bool SelectUnlockedCells { get; init; } = true;

    /// <summary>
    /// Every permission from here down defaults to false, so protection blocks it until a caller
    /// opts in with an init value.
    /// </summary>
    public bool FormatCells { get; init; }
    public bool FormatColumns { get; init; }
    public bool FormatRows { get; init; }

    public bool InsertColumns { get; init; }
    public bool InsertRows { get; init; }
    public bool InsertHyperlinks { get; init; }

    public bool DeleteColumns { get; init; }
    public bool DeleteRows { get; init; }

    public bool Sort { get; init; }
    public bool AutoFilter { get; init; }
    public bool PivotTables { get; init; }
    public bool Objects { get; init; }
    public bool Scenarios { get; init; }

    /// <summary>Serializes this record to the canonical JSON document accepted by the native ABI.</summary>
    /// <returns>The JSON document text.</returns>
    internal string ToJson()
    {
        // These key names must match the ones FromJson reads, one for one. Renaming a key on only
        // one side breaks the round trip for that flag.
        var document = new Dictionary<string, object?>
        {
            ["selectLockedCells"] = SelectLockedCells,
            ["selectUnlockedCells"] = SelectUnlockedCells,
            ["formatCells"] = FormatCells,
            ["formatColumns"] = FormatColumns,
            ["formatRows"] = FormatRows,
            ["insertColumns"] = InsertColumns,
            ["insertRows"] = InsertRows,
            ["insertHyperlinks"] = InsertHyperlinks,
            ["deleteColumns"] = DeleteColumns,
            ["deleteRows"] = DeleteRows,
            ["sort"] = Sort,
            ["autoFilter"] = AutoFilter,
            ["pivotTables"] = PivotTables,
            ["objects"] = Objects,
            ["scenarios"] = Scenarios,
        };
        return Json.Encode(document, "sheet protection");
    }

    /// <summary>Parses a snapshot produced by the native ABI into a record.</summary>
    /// <param name="json">The JSON document produced by the engine.</param>
    /// <returns>A new instance populated from <paramref name="json"/>.</returns>
    internal static SheetProtection FromJson(string json)
    {
        var document = Json.Decode(json, "sheet protection");
        // Every property is set here, so the true defaults of the two selection flags never apply.
        // Each flag takes only what Json.IsTrue reports for its key.
        return new SheetProtection
        {
            SelectLockedCells = Json.IsTrue(document, "selectLockedCells"),
            SelectUnlockedCells = Json.IsTrue(document, "selectUnlockedCells"),
            FormatCells = Json.IsTrue(document, "formatCells"),
            FormatColumns = Json.IsTrue(document, "formatColumns"),
            FormatRows = Json.IsTrue(document, "formatRows"),
            InsertColumns = Json.IsTrue(document, "insertColumns"),
            InsertRows = Json.IsTrue(document, "insertRows"),
            InsertHyperlinks = Json.IsTrue(document, "insertHyperlinks"),
            DeleteColumns = Json.IsTrue(document, "deleteColumns"),
            DeleteRows = Json.IsTrue(document, "deleteRows"),
            Sort = Json.IsTrue(document, "sort"),
            AutoFilter = Json.IsTrue(document, "autoFilter"),
            PivotTables = Json.IsTrue(document, "pivotTables"),
            Objects = Json.IsTrue(document, "objects"),
            Scenarios = Json.IsTrue(document, "scenarios"),
        };
    }
}
