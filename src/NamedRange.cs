using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>The workbook's defined names.</summary>
public sealed class NameCollection : IReadOnlyList<NamedRange>
{
    private readonly Workbook _workbook;

    internal NameCollection(Workbook workbook) => _workbook = workbook;

    /// <summary>
    /// The handle is read from the workbook on every call rather than cached here.
    /// </summary>
    private NativeHandle H => _workbook.Handle;

    /// <inheritdoc />
    public int Count => CaltetoNative.NameCount(H);

    /// <summary>The defined name at <paramref name="index"/>.</summary>
    public NamedRange this[int index] => Read(index)
        ?? throw new ArgumentOutOfRangeException(paramName: null, $"name index {index} of {Count}");

    /// <summary>The defined name with the case-insensitive <paramref name="name"/>.</summary>
    public NamedRange this[string name] =>
        TryGet(name, out var found) ? found : throw new KeyNotFoundException($"no defined name '{name}'");

    /// <summary>Gets the defined name matching <paramref name="name"/>, case-insensitively.</summary>
    public bool TryGet(string name, [NotNullWhen(true)] out NamedRange? namedRange)
    {
        ArgumentNullException.ThrowIfNull(name);
        // This is a linear scan costing several native calls per name. When several names match
        // case-insensitively, such as one name under different scopes, the first in index order is
        // returned whatever its scope.
        foreach (var n in this)
            if (string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                namedRange = n;
                return true;
            }
        namedRange = null;
        return false;
    }

    /// <summary>Whether a defined name with this name exists.</summary>
    public bool Contains(string name) => TryGet(name, out _);

    /// <summary>
    /// Defines a named range. <paramref name="formula"/> is an A1 reference,
    /// optionally with a <c>Sheet!</c> qualifier; <paramref name="scope"/>
    /// restricts it to one sheet (null = workbook scope).
    /// </summary>
    public NamedRange Add(string name, string formula, Sheet? scope = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(formula);
        // Scope travels as a sheet index, so a sheet from another workbook would silently pick
        // whichever sheet has that index here.
        if (scope is not null && !ReferenceEquals(scope.Workbook, _workbook))
            throw new ArgumentException("scope sheet does not belong to this workbook");
        // -1 marks workbook scope, the same convention SheetScope uses.
        var scopeIndex = scope?.Index ?? -1;
        CaltetoNative.AddName(H, name, formula, scopeIndex);
        // The result is built from the arguments, not read back from the native side, so it keeps
        // the caller's casing and formula text.
        return new NamedRange(name, formula, scopeIndex, _workbook);
    }

    /// <summary>Removes the defined name with the case-insensitive <paramref name="name"/>;
    /// <c>false</c> when it was not defined.</summary>
    public bool Remove(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return CaltetoNative.RemoveName(H, name);
    }

    /// <inheritdoc />
    public IEnumerator<NamedRange> GetEnumerator()
    {
        // Count is taken once. If names are removed during enumeration, the later indexes yield
        // null from Read and are skipped.
        var n = Count;
        for (var i = 0; i < n; i++)
        {
            var named = Read(i);
            if (named is not null) yield return named;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private NamedRange? Read(int index)
    {
        // Count is queried again on every read, so an index that has become stale returns null
        // instead of reaching NameAt.
        if (index < 0 || index >= Count) return null;
        var tuple = CaltetoNative.NameAt(H, index);
        // A reply without exactly three parts counts as absent: the indexer throws and enumeration
        // skips it.
        if (tuple.Length != 3) return null;
        // An empty third part means workbook scope. Otherwise it must be an invariant-culture
        // integer, and anything else throws FormatException.
        var scope = string.IsNullOrEmpty(tuple[2]) ? -1 : int.Parse(tuple[2], CultureInfo.InvariantCulture);
        return new NamedRange(tuple[0], tuple[1], scope, _workbook);
    }
}

/// <summary>One defined name: a stable identity plus its formula-encoded target.</summary>
public sealed class NamedRange : IEquatable<NamedRange>
{
    /// <summary>
    /// Null for names made with the public constructor, which cannot resolve to a range.
    /// </summary>
    private readonly Workbook? _workbook;

    /// <summary>The detached name — standalone value, not attached to any workbook.</summary>
    public NamedRange(string name, string formula, int sheetScope)
        : this(name, formula, sheetScope, null)
    {
    }

    internal NamedRange(string name, string formula, int sheetScope, Workbook? workbook)
    {
        Name = name;
        Formula = formula;
        SheetScope = sheetScope;
        _workbook = workbook;
    }

    /// <summary>The defined name.</summary>
    public string Name { get; }

    /// <summary>The A1 reference the name resolves to, exactly as defined.</summary>
    public string Formula { get; }

    /// <summary>Owning sheet's index, or <c>-1</c> for a workbook-scoped name.</summary>
    public int SheetScope { get; }

    /// <summary>Whether the name applies workbook-wide rather than to one sheet.</summary>
    public bool IsWorkbookScoped => SheetScope < 0;

    /// <summary>
    /// Resolves the name to a live range. A workbook-scoped name resolves
    /// exactly; a sheet-scoped name without a <c>Sheet!</c> qualifier resolves
    /// within its own sheet.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown for a name that is
    /// not attached to a workbook (a detachable name not round-tripped through its owner).</exception>
    public CellRange AsRange()
    {
        if (_workbook is null)
            throw new InvalidOperationException(
                $"named range '{Name}' is not attached to a workbook; read it from Workbook.Names");
        return _workbook.ResolveRange(Formula, SheetScope, $"named range '{Name}'");
    }

    /// <inheritdoc />
    public bool Equals(NamedRange? other) =>
        other is not null && SheetScope == other.SheetScope && Name == other.Name && Formula == other.Formula;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is NamedRange other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Name, Formula, SheetScope);

    /// <inheritdoc />
    public override string ToString() => $"NamedRange[name={Name}, formula={Formula}, sheetScope={SheetScope}]";
}
