using System.Collections;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>
/// The sheet's what-if scenarios — named cell→value sets on the cells of
/// one sheet. Obtained from <see cref="Sheet.Scenarios"/>.
/// </summary>
public sealed class ScenarioCollection : IReadOnlyList<string>
{
    /// <summary>
    /// No list is cached. Count and the indexer each ask the workbook directly.
    /// </summary>
    private readonly Sheet _sheet;

    internal ScenarioCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>The number of scenarios on the sheet.</summary>
    public int Count => CaltetoNative.ScenarioCount(H, _sheet.Index);

    /// <summary>The name of the scenario at <paramref name="index"/>
    /// (0-based); throws when out of range.</summary>
    public string this[int index] =>
        CaltetoNative.ScenarioName(H, _sheet.Index, index)
        ?? throw new ArgumentOutOfRangeException(
            null, $"scenario index {index} of {Count}");

    /// <summary>
    /// Adds a scenario: <paramref name="cells"/> are parallel to
    /// <paramref name="values"/>. Returns the scenario's index.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when an argument is
    /// null.</exception>
    public int Add(
        string name,
        IReadOnlyList<string> cells,
        IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(values);
        // cells and values are copied into arrays for the native call. Their lengths are not
        // compared here.
        return CaltetoNative.AddScenario(
            H, _sheet.Index, name, ToArray(cells), ToArray(values));
    }

    /// <summary>
    /// Shows the scenario at <paramref name="index"/>; false when it was
    /// not shown.
    /// </summary>
    public bool Show(int index) =>
        CaltetoNative.ShowScenario(H, _sheet.Index, index);

    /// <inheritdoc/>
    public IEnumerator<string> GetEnumerator()
    {
        // Count is read once when enumeration starts. If scenarios are removed during enumeration,
        // this[i] can throw.
        int total = Count;
        for (int i = 0; i < total; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// This always builds a new array, even when the list already is one. The native call therefore
    /// never receives the caller's own array.
    /// </summary>
    private static string[] ToArray(IReadOnlyList<string> list)
    {
        var result = new string[list.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = list[i];
        return result;
    }
}
