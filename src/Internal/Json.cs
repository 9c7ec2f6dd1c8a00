/*
 * Converts between JSON text and plain .NET values for the native interface. Decoding checks the
 * root kind, then turns each element into nested Dictionary and List values through ToValue. The
 * typed getters read single fields from those maps and return null for a missing key or a value of
 * another type. Encoding walks maps, lists and scalars recursively through WriteValue into a UTF-8
 * buffer, and both directions report failure as CaltetoException carrying the underlying
 * exception.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Calteto.Sheets.Internal;

/// <summary>
/// JSON as string-keyed maps. Decoded values are string, long, double,
/// bool and null with nested string-keyed maps and lists.
/// </summary>
internal static class Json
{
    internal static string Encode(IDictionary<string, object?> map, string what)
    {
        return Write(map, what);
    }

    internal static string EncodeList(IEnumerable list, string what)
    {
        return Write(list, what);
    }

    /// <summary>
    /// Malformed text and a root that is not an object both surface as CaltetoException, with the
    /// cause attached.
    /// </summary>
    internal static Dictionary<string, object?> Decode(string json, string what)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Throwing JsonException here routes a wrong root kind through the same catch, so
            // callers see one CaltetoException for both cases.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("not a JSON object");
            }
            // ToValue returns a Dictionary for an object element, so this cast holds once the root
            // kind has been checked.
            return (Dictionary<string, object?>)ToValue(doc.RootElement)!;
        }
        catch (JsonException ex)
        {
            throw new CaltetoException("failed to parse " + what + " JSON", ex);
        }
    }

    internal static List<Dictionary<string, object?>> DecodeList(string json, string what)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("not a JSON array");
            }
            var list = new List<Dictionary<string, object?>>();
            foreach (JsonElement el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("array element is not an object");
                }
                list.Add((Dictionary<string, object?>)ToValue(el)!);
            }
            return list;
        }
        catch (JsonException ex)
        {
            throw new CaltetoException("failed to parse " + what + " JSON", ex);
        }
    }

    /// <summary>
    /// A present value that is not a string reads as null, the same as a missing key.
    /// </summary>
    internal static string? Str(IReadOnlyDictionary<string, object?> m, string key) =>
        m.TryGetValue(key, out object? v) ? v as string : null;

    internal static double? Num(IReadOnlyDictionary<string, object?> m, string key)
    {
        if (!m.TryGetValue(key, out object? v))
        {
            return null;
        }
        // Both integer and fractional JSON numbers are accepted, since ToValue stores whole
        // numbers as long.
        return v switch
        {
            long l => l,
            double d => d,
            _ => null,
        };
    }

    internal static int? Int(IReadOnlyDictionary<string, object?> m, string key)
    {
        if (!m.TryGetValue(key, out object? v))
        {
            return null;
        }
        // A fractional value is truncated toward zero, so 2.9 reads as 2 and -2.9 as -2.
        return v switch
        {
            long l => (int)l,
            double d => (int)d,
            _ => null,
        };
    }

    internal static long? Long(IReadOnlyDictionary<string, object?> m, string key)
    {
        if (!m.TryGetValue(key, out object? v))
        {
            return null;
        }
        return v switch
        {
            long l => l,
            double d => (long)d,
            _ => null,
        };
    }

    internal static bool IsTrue(IReadOnlyDictionary<string, object?> m, string key) =>
        m.TryGetValue(key, out object? v) && v is bool b && b;

    internal static Dictionary<string, object?>? Map(IReadOnlyDictionary<string, object?> m, string key) =>
        m.TryGetValue(key, out object? v) ? v as Dictionary<string, object?> : null;

    internal static List<object?>? List(IReadOnlyDictionary<string, object?> m, string key) =>
        m.TryGetValue(key, out object? v) ? v as List<object?> : null;

    private static object? ToValue(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new Dictionary<string, object?>();
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    // Assignment rather than Add means a repeated property name keeps its last
                    // value instead of throwing.
                    obj[p.Name] = ToValue(p.Value);
                }
                return obj;
            case JsonValueKind.Array:
                var arr = new List<object?>();
                foreach (JsonElement x in e.EnumerateArray())
                {
                    arr.Add(ToValue(x));
                }
                return arr;
            case JsonValueKind.String:
                return e.GetString();
            case JsonValueKind.Number:
                // Numbers that fit a long stay exact as long, others become double: 42 gives long
                // 42, while 4.5 or 1e20 give double.
                return e.TryGetInt64(out long l) ? l : e.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    private static string Write(object value, string what)
    {
        try
        {
            using var stream = new MemoryStream();
            // The writer sits in its own using block so disposing it flushes the JSON into the
            // stream before ToArray reads it.
            using (var writer = new Utf8JsonWriter(stream))
            {
                WriteValue(writer, value);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // InvalidOperationException, ArgumentException and NotSupportedException, including
            // the non-finite and unsupported-type errors raised in WriteValue, become
            // CaltetoException; any other exception passes through.
            throw new CaltetoException("failed to serialize " + what, ex);
        }
    }

    private static void WriteValue(Utf8JsonWriter w, object? value)
    {
        // Case order matters: strings and dictionaries are IEnumerable, so they must be matched
        // before the generic list case.
        switch (value)
        {
            case null:
                w.WriteNullValue();
                break;
            case string s:
                w.WriteStringValue(s);
                break;
            case bool b:
                w.WriteBooleanValue(b);
                break;
            // Enums are written by member name, not by numeric value.
            case Enum e:
                w.WriteStringValue(e.ToString());
                break;
            case byte:
            case sbyte:
            case short:
            case ushort:
            case int:
            case uint:
            case long:
                // Signed and small unsigned integers widen losslessly to long; ulong has its own
                // case because its upper range does not fit a long.
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            case ulong u:
                w.WriteNumberValue(u);
                break;
            case float:
            case double:
            case decimal:
                // float and decimal are widened to double, so a decimal may lose digits beyond
                // double precision.
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // NaN and infinities have no JSON form, so they are rejected and end up as
                // CaltetoException via Write.
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    throw new ArgumentException("JSON cannot carry a non-finite number");
                }
                w.WriteNumberValue(d);
                break;
            case IDictionary dict:
                w.WriteStartObject();
                foreach (DictionaryEntry entry in dict)
                {
                    // Keys are turned into text with the invariant culture, so a numeric key 1.5
                    // becomes "1.5" in every locale.
                    w.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture)!);
                    WriteValue(w, entry.Value);
                }
                w.WriteEndObject();
                break;
            case IEnumerable enumerable:
                w.WriteStartArray();
                foreach (object? item in enumerable)
                {
                    WriteValue(w, item);
                }
                w.WriteEndArray();
                break;
            default:
                throw new NotSupportedException("cannot encode a " + value.GetType().Name + " as JSON");
        }
    }
}
