using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Calteto.Sheets.Internal;

/// <summary>
/// A read-only copy of a list that compares by its items, so records holding one keep value
/// equality.
/// </summary>
internal sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>>
{
    private readonly T[] _items;

    private ValueList(T[] items)
    {
        _items = items;
    }

    public static ValueList<T> Empty { get; } = new([]);

    /// <summary>Copies the items; a null list gives null.</summary>
    [return: NotNullIfNotNull(nameof(items))]
    public static ValueList<T>? From(IEnumerable<T>? items) => items is null ? null : new([.. items]);

    /// <summary>Copies the items; a null list gives null, and a null item throws.</summary>
    /// <exception cref="ArgumentException">An item is null.</exception>
    [return: NotNullIfNotNull(nameof(items))]
    public static ValueList<T>? FromNonNull(IEnumerable<T>? items, string paramName)
    {
        var list = From(items);
        if (list is not null && Array.Exists(list._items, item => item is null))
            throw new ArgumentException("the list holds a null item", paramName);
        return list;
    }

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(ValueList<T>? other)
        => other is not null && _items.AsSpan().SequenceEqual(other._items, EqualityComparer<T>.Default);

    public override bool Equals(object? obj) => Equals(obj as ValueList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items)
            hash.Add(item);
        return hash.ToHashCode();
    }
}
