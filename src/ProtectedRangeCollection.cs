using Calteto.Sheets.Content;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>
/// The sheet's declared protected ranges. Obtained from
/// <see cref="Sheet.ProtectedRanges"/> — a live view of the loaded sheet.
/// </summary>
/// <remarks>
/// Passwords are not exposed; check them with
/// <see cref="VerifyPassword"/>.
/// </remarks>
public sealed class ProtectedRangeCollection
    : IReadOnlyList<ProtectedRange>
{
    /// <summary>
    /// No list is cached. Every member re-reads the ranges from the workbook.
    /// </summary>
    private readonly Sheet _sheet;

    internal ProtectedRangeCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>
    /// This decodes the native JSON afresh on every call. Reading Count and then indexing can
    /// therefore see different lists if the sheet changes in between. Only the hasPassword flag is
    /// carried, never the password itself.
    /// </summary>
    private List<ProtectedRange> Snapshot()
    {
        string json = CaltetoNative.ProtectedRanges(H, _sheet.Index);
        var result = new List<ProtectedRange>();
        foreach (var item in Json.DecodeList(json, "protected ranges"))
        {
            result.Add(new ProtectedRange(
                Json.Str(item, "name"),
                Json.Str(item, "sqref"),
                Json.IsTrue(item, "hasPassword")));
        }
        return result;
    }

    /// <summary>The number of protected ranges.</summary>
    public int Count => Snapshot().Count;

    /// <summary>The protected range at <paramref name="index"/> (0-based).</summary>
    public ProtectedRange this[int index]
    {
        get
        {
            var list = Snapshot();
            // This checks against the snapshot just taken, so the error message reports the count
            // that was actually seen.
            if (index < 0 || index >= list.Count)
                throw new ArgumentOutOfRangeException(
                    null, $"protected range index {index} of {list.Count}");
            return list[index];
        }
    }

    /// <summary>The protected range with that name (case-sensitive);
    /// throws when none matches.</summary>
    /// <exception cref="KeyNotFoundException">
    /// Thrown when no protected range has <paramref name="name"/>.
    /// </exception>
    public ProtectedRange this[string name]
    {
        get => TryGet(name, out var range)
            ? range
            : throw new KeyNotFoundException(
                "no protected range '" + name + "'");
    }

    /// <summary>Looks up the protected range with that name; false when
    /// there is none.</summary>
    public bool TryGet(
        string name,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ProtectedRange? range)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The comparison is ordinal and case-sensitive. If two ranges share a name, the first in
        // native order wins.
        range = Snapshot().Find(r => r.Name == name);
        return range != null;
    }

    /// <summary>
    /// Declares a range under <paramref name="name"/>, optionally protected
    /// by a password.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="name"/> or <paramref name="sqref"/> is null.
    /// </exception>
    /// <exception cref="CaltetoException">
    /// Thrown when the range is rejected.
    /// </exception>
    public void Add(string name, string sqref, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(sqref);
        // A null password declares the range without one. When the native call rejects the range,
        // it returns false, which becomes a CaltetoException.
        if (!CaltetoNative.AddProtectedRange(
                H, _sheet.Index, name, sqref, password))
            throw new CaltetoException(
                "invalid protected range: " + name + " (" + sqref + ")");
    }

    /// <summary>Removes the named range; false when there is none.</summary>
    public bool Remove(string name) =>
        CaltetoNative.RemoveProtectedRange(H, _sheet.Index, name);

    /// <summary>
    /// Checks a password against the named range.
    /// </summary>
    public bool VerifyPassword(string name, string password) =>
        CaltetoNative.VerifyProtectedRangePassword(
            H, _sheet.Index, name, password);

    /// <inheritdoc/>
    public IEnumerator<ProtectedRange> GetEnumerator() =>
        Snapshot().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() =>
        GetEnumerator();
}
