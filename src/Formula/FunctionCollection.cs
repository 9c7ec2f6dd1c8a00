using System.Collections;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Formula;

/// <summary>
/// The custom functions an application registers for use in workbook
/// formulas.
/// </summary>
public sealed class FunctionCollection : IReadOnlyCollection<string>
{
    private readonly Workbook _workbook;
    /// <summary>
    /// Names are kept upper-cased, so Contains ignores case. Enumeration is in ordinal order.
    /// </summary>
    private readonly SortedSet<string> _names = new(StringComparer.Ordinal);
    private UdfTable? _table;

    internal FunctionCollection(Workbook workbook)
    {
        _workbook = workbook;
    }

    public int Count => _names.Count;

    public bool Contains(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _names.Contains(name.ToUpperInvariant());
    }

    /// <summary>
    /// Make a custom function answer in a formula. The table holding
    /// the delegate is installed on first registration.
    /// </summary>
    public void Register(string name, UserFunction function)
    {
        ArgumentNullException.ThrowIfNull(function);
        // "sum2" and "SUM2" name the same function. Registering again replaces the delegate and
        // can move it between tiers.
        string key = Key(name);
        // The delegate is stored before the name is registered with the engine.
        Table().Functions.Put(key, function);
        CaltetoNative.RegisterUdfName(_workbook.Handle, key, CaltetoNative.UdfKindTyped);
        _names.Add(key);
    }

    /// <summary>Register a function on the numeric tier: numbers in, a number out.</summary>
    public void RegisterNumeric(string name, NumericUserFunction function)
    {
        ArgumentNullException.ThrowIfNull(function);
        string key = Key(name);
        Table().Functions.Put(key, function);
        CaltetoNative.RegisterUdfName(_workbook.Handle, key, CaltetoNative.UdfKindNumeric);
        _names.Add(key);
    }

    public IEnumerator<string> GetEnumerator() => _names.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private static string Key(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return name.ToUpperInvariant();
    }

    private UdfTable Table()
    {
        // One table per collection. It is created and installed on the first registration of
        // either tier.
        if (_table is null)
        {
            NativeHandle handle = _workbook.Handle;
            _table = new UdfTable(handle.Value);
            CaltetoNative.InstallUdfResolver(handle, _table);
            _table.Installed = true;
        }
        return _table;
    }

    // Drops the registered delegates and the function table.
    internal void Release()
    {
        // After Release, the next registration creates and installs a new table.
        _table?.Dispose();
        _table = null;
        _names.Clear();
    }
}
