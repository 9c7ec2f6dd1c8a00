/*
 * Exposes the native built-in function catalogue: its size, a name lookup and the list of names.
 */
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Formula;

/// <summary>The fixed catalogue of built-in functions in the current build.</summary>
public static class BuiltInFunctions
{
    static BuiltInFunctions()
    {
        CaltetoNative.Load();
    }

    public static int Count => CaltetoNative.FunctionCount();

    public static bool Contains(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return CaltetoNative.FunctionExists(name);
    }

    /// <summary>
    /// Each read builds a new array from the native names.
    /// </summary>
    public static IReadOnlyList<string> Names =>
        Array.ConvertAll(CaltetoNative.FunctionNames(), n => n);
}
