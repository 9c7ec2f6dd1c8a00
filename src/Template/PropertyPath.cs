#nullable enable
using System;
using System.Reflection;

namespace Calteto.Sheets.Template;

/// <summary>
/// Path resolution for markers: per segment, on a dictionary the entry keyed
/// by the segment; otherwise a public readable property named as the segment,
/// its capitalized form, or (boolean only) <c>Is&lt;Name&gt;</c>, then a
/// public field of the same names. Missing or throwing members yield null;
/// an intermediate null short-circuits the rest of the path.
/// </summary>
internal static class PropertyPath
{
    private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;

    /// <summary>
    /// from skips leading segments, e.g. 1 skips a scope root name. A from at or past the end
    /// returns root itself, and a null root returns null.
    /// </summary>
    internal static object? Resolve(object? root, string[] segments, int from)
    {
        var cur = root;
        for (var i = from; i < segments.Length; i++)
        {
            if (cur == null) return null;
            cur = Property(cur, segments[i]);
        }

        return cur;
    }

    internal static object? Property(object? obj, string name)
    {
        // An empty segment, such as one from "a..b" or an empty marker, always resolves to null.
        if (obj == null || name.Length == 0) return null;
        // A missing key and a key holding null both give null, so callers cannot tell them apart.
        if (TryMap(obj, out var map))
            return map!.Get(name);

        var type = obj.GetType();
        var capital = Capitalize(name);
        // Dictionaries are handled above, so a map key always wins over a
        // same-named member of the dictionary type.
        var prop = Readable(type, name, false) ?? Readable(type, capital, false)
                   ?? Readable(type, "Is" + capital, true)
                   ?? Readable(type, "Is" + name, true);
        if (prop != null)
            return Invoke(() => prop.GetValue(obj));
        // Fields are consulted only when no property matched. Static members are never found.
        var field = type.GetField(name, PublicInstance) ?? type.GetField(capital, PublicInstance);
        if (field != null)
            return Invoke(() => field.GetValue(obj));

        return null;
    }

    private static PropertyInfo? Readable(Type type, string name, bool requireBoolean)
    {
        // GetProperty throws AmbiguousMatchException when a derived type
        // hides a property of the same name; then only the most derived
        // public declaration is considered, walking up from the runtime type.
        PropertyInfo? prop = null;
        try
        {
            prop = type.GetProperty(name, PublicInstance);
        }
        catch (AmbiguousMatchException)
        {
            for (var t = type; prop == null && t != null; t = t.BaseType)
                prop = t.GetProperty(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
        }

        // Indexers are skipped because GetValue is called without index arguments. Non-public
        // getters are skipped as well.
        if (prop == null || !prop.CanRead || prop.GetMethod == null || !prop.GetMethod.IsPublic
            || prop.GetIndexParameters().Length != 0)
            return null;
        if (requireBoolean && prop.PropertyType != typeof(bool) && prop.PropertyType != typeof(bool?))
            return null;
        return prop;
    }

    /// <summary>
    /// Every exception from a getter, including reflection's wrapping exception, becomes null. A
    /// broken member therefore reads as missing.
    /// </summary>
    private static object? Invoke(Func<object?> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Capitalize(string name)
    {
        // Names already upper-case are returned unchanged. ToUpperInvariant keeps the result
        // independent of the current culture, e.g. Turkish dotted i.
        if (name.Length == 0 || char.IsUpper(name[0])) return name;
        return char.ToUpperInvariant(name[0]) + name.Substring(1);
    }

    internal interface IMapView
    {
        object? Get(string key);
        bool ContainsKey(string key);
    }

    /// <summary>
    /// Views <paramref name="obj"/> as a map: a non-generic
    /// <see cref="System.Collections.IDictionary"/> first, then
    /// <c>IDictionary&lt;string, object&gt;</c>, then
    /// <c>IReadOnlyDictionary&lt;string, object&gt;</c>.
    /// </summary>
    internal static bool TryMap(object obj, out IMapView? map)
    {
        switch (obj)
        {
            // Order matters. Dictionary<string, object> also implements the non-generic
            // IDictionary and lands here. Dictionary<string, int> is not IDictionary<string,
            // object?> and is reachable only through this case.
            case System.Collections.IDictionary d:
                map = new LegacyMap(d);
                return true;
            case System.Collections.Generic.IDictionary<string, object?> d:
                map = new GenericMap(d);
                return true;
            case System.Collections.Generic.IReadOnlyDictionary<string, object?> d:
                map = new ReadOnlyMap(d);
                return true;
            default:
                map = null;
                return false;
        }
    }

    /// <summary>
    /// Non-generic map types (<c>System.Collections.Hashtable</c>). A key
    /// lookup that throws <see cref="ArgumentException"/> or
    /// <see cref="InvalidCastException"/> counts as a missing key.
    /// </summary>
    private sealed class LegacyMap : IMapView
    {
        private readonly System.Collections.IDictionary _d;

        internal LegacyMap(System.Collections.IDictionary d)
        {
            _d = d;
        }

        public bool ContainsKey(string key)
        {
            try
            {
                // A string key looked up in a dictionary with another key type may throw; that
                // counts as absent.
                return _d.Contains(key);
            }
            catch (System.ArgumentException)
            {
                return false;
            }
            catch (System.InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>
        /// Two lookups. A present key holding null returns null, just like an absent key.
        /// </summary>
        public object? Get(string key) => ContainsKey(key) ? _d[key] : null;
    }

    /// <summary>Generic IDictionary&lt;string,*&gt; map view.</summary>
    private sealed class GenericMap : IMapView
    {
        private readonly System.Collections.Generic.IDictionary<string, object?> _d;

        internal GenericMap(System.Collections.Generic.IDictionary<string, object?> d)
        {
            _d = d;
        }

        public bool ContainsKey(string key) => _d.ContainsKey(key);
        /// <summary>
        /// TryGetValue does a single lookup. A stored null and a missing key both return null.
        /// </summary>
        public object? Get(string key) => _d.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// IReadOnlyDictionary&lt;string,*&gt; map view, used only when neither
    /// dictionary interface applies.
    /// </summary>
    private sealed class ReadOnlyMap : IMapView
    {
        private readonly System.Collections.Generic.IReadOnlyDictionary<string, object?> _d;

        internal ReadOnlyMap(System.Collections.Generic.IReadOnlyDictionary<string, object?> d)
        {
            _d = d;
        }

        public bool ContainsKey(string key) => _d.ContainsKey(key);
        public object? Get(string key) => _d.TryGetValue(key, out var v) ? v : null;
    }
}
