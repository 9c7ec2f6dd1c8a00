#nullable enable
using System;

namespace Calteto.Sheets.Template;

/// <summary>
/// A parsed <c>${...}</c> cell marker. <c>image:</c>, <c>@agg</c>,
/// <c>group</c>, <c>groupname</c>, <c>subtotal-@agg</c>, plain property
/// paths and unknown directives (degrade to plain).
/// </summary>
internal sealed class Marker
{
    private Marker(MarkerKind kind, AggKind? agg, string pathText,
        bool unknownDirective = false)
    {
        Kind = kind;
        Agg = agg;
        PathText = pathText;
        // "" splits to [""]; only when the marker is empty does that
        // segment name nothing, and root lookup of "" fails cleanly.
        Path = pathText.Split('.');
        UnknownDirective = unknownDirective;
    }

    internal MarkerKind Kind { get; }

    /// <summary>
    /// Only for <see cref="MarkerKind.Aggregate"/> and
    /// <see cref="MarkerKind.Subtotal"/>.
    /// </summary>
    internal AggKind? Agg { get; }

    /// <summary>
    /// The marker content with its directive suffix removed, trimmed; for
    /// plain markers the whole trimmed content.
    /// </summary>
    internal string PathText { get; }

    /// <summary>Property / group path split on '.'.</summary>
    internal string[] Path { get; }

    /// <summary>
    /// True when the marker's last ':'-suffix is none of the known
    /// directives. Such markers are <see cref="MarkerKind.Plain"/> and keep
    /// the whole trimmed content as their path.
    /// </summary>
    internal bool UnknownDirective { get; }

    /// <summary>
    /// Path relative to a deeper scope root: everything after the first
    /// segment, empty when the path IS a single segment.
    /// </summary>
    internal string Remainder()
    {
        // "order.lines.qty" gives "lines.qty". "order" gives "".
        var dot = PathText.IndexOf('.');
        return dot >= 0 ? PathText.Substring(dot + 1) : string.Empty;
    }

    internal static Marker Parse(string content)
    {
        var trimmed = JavaTrim(content);
        // The image prefix is tested before any colon split, so an image path keeps its colons:
        // "image:a:b" has path "a:b".
        if (trimmed.StartsWith("image:", StringComparison.OrdinalIgnoreCase))
            return new Marker(
                MarkerKind.Image,
                null,
                JavaTrim(trimmed.Substring("image:".Length)));

        // Last colon, so "a:b:sum" is Aggregate Sum over path "a:b".
        var colon = trimmed.LastIndexOf(':');
        if (colon >= 0)
        {
            // Directives are case-insensitive: "SUM", "Group" and "Subtotal-Avg" all match.
            var directive = JavaTrim(trimmed.Substring(colon + 1)).ToLowerInvariant();
            var path = JavaTrim(trimmed.Substring(0, colon));
            var agg = AggOf(directive);
            if (agg != null)
                return new Marker(MarkerKind.Aggregate, agg, path);
            if (directive == "group")
                return new Marker(MarkerKind.Group, null, path);
            if (directive == "groupname")
                return new Marker(MarkerKind.GroupName, null, path);
            // "subtotal-" followed by an unknown aggregate falls through to the unknown-directive
            // case.
            if (directive.StartsWith("subtotal-", StringComparison.Ordinal))
            {
                var subAgg = AggOf(directive.Substring("subtotal-".Length));
                if (subAgg != null)
                    return new Marker(MarkerKind.Subtotal, subAgg, path);
            }

            // The path keeps the colon and directive: "x:foo" yields Path ["x:foo"].
            return new Marker(MarkerKind.Plain, null, trimmed, unknownDirective: true);
        }

        return new Marker(MarkerKind.Plain, null, trimmed);
    }

    private static AggKind? AggOf(string directive)
    {
        return directive switch
        {
            "sum" => AggKind.Sum,
            "avg" => AggKind.Avg,
            "count" => AggKind.Count,
            "min" => AggKind.Min,
            "max" => AggKind.Max,
            _ => null,
        };
    }

    /// <summary>
    /// Java String.trim() semantics: trims all code points &lt;= U+0020, not
    /// just Char.IsWhiteSpace.
    /// </summary>
    internal static string JavaTrim(string s)
    {
        var start = 0;
        var end = s.Length;
        while (start < end && s[start] <= ' ') start++;
        while (end > start && s[end - 1] <= ' ') end--;
        // Control characters are trimmed too. When nothing is trimmed, the same instance is
        // returned.
        return start == 0 && end == s.Length ? s : s.Substring(start, end - start);
    }

    internal enum AggKind
    {
        Sum,
        Avg,
        Count,
        Min,
        Max,
    }

    internal enum MarkerKind
    {
        Plain,
        Aggregate,
        Group,
        GroupName,
        Subtotal,
        Image,
    }
}
