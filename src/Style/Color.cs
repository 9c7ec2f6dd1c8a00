using System.Globalization;

namespace Calteto.Sheets.Style;

/// <summary>
/// A cell color. The formats spell it three ways: an explicit `AARRGGBB`,
/// an index into a fixed color table, or a pick from the sheet's
/// own palette shifted by a tint. <seealso cref="Automatic"/> is the
/// writer's own word for "no color", and is never stored.
/// </summary>
public sealed class Color : IEquatable<Color>
{
    /// <summary>
    /// Decides which of the other fields means anything. Every constructor leaves the unused ones
    /// at zero, so equality and hashing can compare all four fields.
    /// </summary>
    private readonly Kind _kind;

    /// <summary>In <see cref="Kind.Rgb"/>, the packed color.</summary>
    private readonly int _argb;

    /// <summary>
    /// In <see cref="Kind.Indexed"/>, the table index; in
    /// <see cref="Kind.Theme"/>, the theme slot.
    /// </summary>
    private readonly int _index;

    /// <summary>The tint, in <see cref="Kind.Theme"/> only.</summary>
    private readonly double _tint;

    private Color(Kind kind, int argb, int index, double tint)
    {
        _kind = kind;
        _argb = argb;
        _index = index;
        _tint = tint;
    }

    // -- Construction ------------------------------------------------

    /// <summary>An opaque color from its three channels.</summary>
    public static Color FromRgb(int r, int g, int b) => FromArgb(255, r, g, b);

    /// <summary>A color from its four channels; bits above the low eight of each are discarded.</summary>
    public static Color FromArgb(int a, int r, int g, int b)
        => FromArgb(((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF));

    /// <summary>A color packed as 0xAARRGGBB.</summary>
    public static Color FromArgb(int argb) => new(Kind.Rgb, argb, 0, 0.0);

    /// <summary>A color the format names by its index into the color table.</summary>
    public static Color FromIndex(int index)
    {
        // The table index fits one byte. Anything else throws here, whereas Parse answers null for
        // the same input.
        if (index is < 0 or > 0xFF)
        {
            throw new ArgumentException("indexed color out of range 0-255: " + index);
        }
        return new Color(Kind.Indexed, 0, index, 0.0);
    }

    public static Color FromTheme(int themeIndex) => FromTheme(themeIndex, 0.0);

    public static Color FromTheme(int themeIndex, double tint)
    {
        if (themeIndex is < 0 or > 11)
        {
            throw new ArgumentException("theme index out of range 0-11: " + themeIndex);
        }
        // NaN must be ruled out by name: every comparison with NaN is false, so the range test
        // alone would let it through.
        if (double.IsNaN(tint) || tint is < -1.0 or > 1.0)
        {
            throw new ArgumentException("tint out of range [-1, 1]: " + StyleValues.DoubleToString(tint));
        }
        return new Color(Kind.Theme, 0, themeIndex, tint);
    }

    /// <summary>
    /// Spells "use the reader's default" for this position.
    /// </summary>
    public static Color Automatic => AutoColor;

    // -- This library's verdict on automatic -------------------------

    /// <summary>An automatic color is stored as no color at all.</summary>
    internal static Color? NullIfAutomatic(Color? c) => c is { IsAuto: true } ? null : c;

    // -- Parsing and JSON --------------------------------------------

    /// <summary>
    /// Reads a color from <c>auto</c>, <c>indexed:N</c>,
    /// <c>theme:N</c> with an optional <c>:tint</c> in ten-thousandths,
    /// or a <c>#AARRGGBB</c> (or <c>#RRGGBB</c>) hex string.
    /// </summary>
    public static Color? Parse(string? s)
    {
        if (s is null)
        {
            return null;
        }
        // Only "auto" ignores case; the "indexed:" and "theme:" prefixes must be lower case.
        if (string.Equals(s, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return AutoColor;
        }
        if (s.StartsWith("indexed:", StringComparison.Ordinal))
        {
            // The range is checked first so that bad text gives null instead of the exception
            // FromIndex would throw.
            return TryParseJavaInt(
                s["indexed:".Length..], out var i) && i is >= 0 and <= 0xFF
                ? FromIndex(i)
                : null;
        }
        if (s.StartsWith("theme:", StringComparison.Ordinal))
        {
            // Trailing empty fields are dropped, so "theme:3:" reads as theme 3 with no tint, and
            // "theme:" alone leaves no parts and fails.
            var parts = JavaSplit(s["theme:".Length..], ':');
            if (parts.Length == 0 || !TryParseJavaInt(parts[0], out var t))
            {
                return null;
            }
            double tint = 0.0;
            // The tint is written in ten-thousandths and may carry surrounding spaces; the index
            // may not. "theme:4:-2500" is theme 4 at tint -0.25.
            if (parts.Length > 1 && !double.TryParse(
                    parts[1].Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out tint))
            {
                return null;
            }
            var scaled = tint / 10_000.0;
            // Checked before FromTheme so out-of-range text returns null rather than throwing.
            // "NaN" and "Infinity" both parse as doubles, so both tests are needed.
            return t is >= 0 and <= 11 && scaled is >= -1.0 and <= 1.0 && !double.IsNaN(scaled)
                ? FromTheme(t, scaled)
                : null;
        }
        if (!s.StartsWith('#'))
        {
            return null;
        }
        // The digits are read as a signed 64-bit value, and the casts below keep only its low 32
        // bits. Six or fewer digits get an opaque alpha: "#FF0000" becomes 0xFFFF0000 and "#F"
        // becomes 0xFF00000F.
        if (!TryParseJavaHexLong(s[1..], out var argb))
        {
            return null;
        }
        // RRGGBB keeps its full opacity.
        return s.Length <= 7 ? FromArgb((int)(0xFF00_0000L | argb)) : FromArgb((int)argb);
    }

    /// <summary>
    /// Keys are tried in the order rgb, indexed, theme, auto, and the first one present wins.
    /// Unlike Parse, an out-of-range index, theme or tint throws here instead of giving null. An
    /// rgb value that is not a string is skipped.
    /// </summary>
    internal static Color? FromJson(object? value) => value switch
    {
        string s => Parse(s),
        IReadOnlyDictionary<string, object?> obj =>
            obj.GetValueOrDefault("rgb") is string rgb
                ? Parse(rgb)
                : StyleValues.AsNumber(obj.GetValueOrDefault("indexed")) is { } i
                    ? FromIndex(StyleValues.ToInt(i))
                    : StyleValues.AsNumber(obj.GetValueOrDefault("theme")) is { } t
                        ? FromTheme(
                            StyleValues.ToInt(t),
                            StyleValues.AsNumber(obj.GetValueOrDefault("tint")) ?? 0.0)
                        : obj.GetValueOrDefault("auto") is true
                            ? AutoColor
                            : null,
        _ => null,
    };

    internal object ToJsonValue()
    {
        var o = new Dictionary<string, object?>();
        switch (_kind)
        {
            case Kind.Rgb: o["rgb"] = ToHex(); break;
            case Kind.Indexed: o["indexed"] = _index; break;
            case Kind.Theme:
                o["theme"] = _index;
                // A zero tint is left out; FromJson reads its absence as 0.0.
                if (_tint != 0.0)
                {
                    o["tint"] = _tint;
                }
                break;
            case Kind.Auto: o["auto"] = true; break;
        }
        return o;
    }

    // -- Reading back ------------------------------------------------

    public bool IsRgb => _kind == Kind.Rgb;

    public bool IsIndexed => _kind == Kind.Indexed;

    public bool IsTheme => _kind == Kind.Theme;

    public bool IsAuto => _kind == Kind.Auto;

    public int IndexedValue
    {
        get
        {
            // Each of these accessors throws InvalidOperationException for any other kind,
            // automatic included.
            RequireKind(Kind.Indexed, "an indexed");
            return _index;
        }
    }

    public int ThemeIndex
    {
        get
        {
            RequireKind(Kind.Theme, "a theme");
            return _index;
        }
    }

    public double Tint
    {
        get
        {
            RequireKind(Kind.Theme, "a theme");
            return _tint;
        }
    }

    /// <summary>
    /// 0xAARRGGBB. Only an RGB color has one; the other kinds name a
    /// table entry or nothing rather than a color.
    /// </summary>
    /// <exception cref="InvalidOperationException"/>
    public int ToArgb()
    {
        RequireKind(Kind.Rgb, "an RGB");
        return _argb;
    }

    /// <summary>
    /// The unsigned shift keeps the top byte from spreading its sign: 0x80FF0000 gives A = 128.
    /// </summary>
    public int A => (ToArgb() >>> 24) & 0xFF;

    public int R => (ToArgb() >>> 16) & 0xFF;

    public int G => (ToArgb() >>> 8) & 0xFF;

    public int B => ToArgb() & 0xFF;

    /// <summary>A <c>#AARRGGBB</c> hex string, opacity first.</summary>
    public string ToHex() => "#" + ((uint)ToArgb()).ToString("X8", CultureInfo.InvariantCulture);

    private void RequireKind(Kind expected, string what)
    {
        if (_kind != expected)
        {
            throw new InvalidOperationException("not " + what + " color: " + this);
        }
    }

    // -- Equality and printing ---------------------------------------

    public bool Equals(Color? other) =>
        other is not null
        && other._kind == _kind
        && other._argb == _argb
        && other._index == _index
        && BitConverter.DoubleToInt64Bits(other._tint) == BitConverter.DoubleToInt64Bits(_tint);

    public override bool Equals(object? obj) => obj is Color c && Equals(c);

    /// <summary>
    /// Folds the tint's two 32-bit halves, matching Equals, which compares tints by bit pattern:
    /// 0.0 and -0.0 are different colours here.
    /// </summary>
    public override int GetHashCode()
    {
        var bits = BitConverter.DoubleToInt64Bits(_tint);
        var tintHash = (int)(bits ^ (bits >>> 32));
        return ((((int)_kind * 31 + _argb) * 31 + _index) * 31) + tintHash;
    }

    /// <summary>
    /// Two nulls are equal; a null on the left never reaches Equals.
    /// </summary>
    public static bool operator ==(Color? left, Color? right)
        => left is null ? right is null : left.Equals(right);

    public static bool operator !=(Color? left, Color? right) => !(left == right);

    /// <summary>
    /// One spelling per value: <c>auto</c>, <c>indexed:N</c>,
    /// <c>theme:N</c> with its tint when there is one, or the hex string.
    /// </summary>
    public override string ToString() => _kind switch
    {
        Kind.Auto => "auto",
        Kind.Indexed => "indexed:" + _index,
        Kind.Theme => _tint == 0.0
            ? "theme:" + _index
            : "theme:" + _index + ":tint=" + StyleValues.DoubleToString(_tint),
        _ => ToHex(),
    };

    /// <summary>
    /// Java's <c>Integer.parseInt</c>: decimal digits, one leading sign,
    /// nothing else — in particular no radix, so <c>"0x10"</c> is refused
    /// and <c>"010"</c> is ten.
    /// </summary>
    private static bool TryParseJavaInt(string s, out int value)
        => int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Java's <c>Long.parseLong(s, 16)</c>: a <em>signed</em> hexadecimal
    /// magnitude over the whole 64-bit range, with <c>long.MinValue</c>
    /// itself a value it accepts.
    /// </summary>
    private static bool TryParseJavaHexLong(string s, out long value)
    {
        // Digits accumulate as a negative number because the negative range reaches one step
        // further, so long.MinValue itself can be read.
        value = 0;
        var negative = false;
        var i = 0;
        if (s.Length > 0 && (s[0] == '-' || s[0] == '+'))
        {
            negative = s[0] == '-';
            i = 1;
        }
        // An empty string or a lone sign is refused.
        if (i >= s.Length)
        {
            return false;
        }
        long acc = 0;
        for (; i < s.Length; i++)
        {
            var d = HexDigit(s[i]);
            // Below MinValue / 16 one more multiply would overflow: -0x0800000000000000 times 16
            // is exactly long.MinValue.
            if (d < 0 || acc < -0x0800_0000_0000_0000L)
            {
                return false;
            }
            acc *= 16;
            // Subtracting the digit must not go past long.MinValue either.
            if (acc < long.MinValue + d)
            {
                return false;
            }
            acc -= d;
        }
        if (!negative)
        {
            // A magnitude of 0x8000000000000000 has no positive long, so only "-8000000000000000"
            // is accepted.
            if (acc == long.MinValue)
            {
                return false;
            }
            acc = -acc;
        }
        value = acc;
        return true;
    }

    /// <summary>
    /// Only ASCII hex digits count; -1 marks anything else.
    /// </summary>
    private static int HexDigit(char c) => c is >= '0' and <= '9'
        ? c - '0'
        : c is >= 'a' and <= 'f'
            ? c - 'a' + 10
            : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;

    /// <summary>
    /// <c>String.split</c>'s contract in Java for a single-character
    /// separator: every trailing empty field is dropped.
    /// </summary>
    private static string[] JavaSplit(string s, char separator)
    {
        // Leading and inner empty fields stay: ":5" gives ["", "5"], while "5::" gives ["5"] and
        // "::" gives nothing.
        var parts = s.Split(separator);
        var end = parts.Length;
        while (end > 0 && parts[end - 1].Length == 0)
        {
            end--;
        }
        return parts[..end];
    }

    /// <summary>Writer's automatic: spelled, never stored.</summary>
    private static readonly Color AutoColor = new(Kind.Auto, 0, 0, 0.0);

    public static readonly Color Black = FromRgb(0x00, 0x00, 0x00);

    public static readonly Color White = FromRgb(0xFF, 0xFF, 0xFF);

    public static readonly Color Red = FromRgb(0xFF, 0x00, 0x00);

    public static readonly Color Green = FromRgb(0x00, 0x80, 0x00);

    public static readonly Color Blue = FromRgb(0x00, 0x00, 0xFF);

    public static readonly Color Yellow = FromRgb(0xFF, 0xFF, 0x00);

    public static readonly Color Gray = FromRgb(0x80, 0x80, 0x80);

    /// <summary>
    /// The ordinal feeds GetHashCode, so reordering the members changes hash values.
    /// </summary>
    private enum Kind
    {
        Rgb,
        Indexed,
        Theme,
        Auto,
    }
}
