namespace Calteto.Sheets.Style;

/// <summary>A workbook's colour scheme and its heading and body fonts.</summary>
public sealed record Theme
{
    /// <summary>How many colour slots the engine writes, in the order of <see cref="Slot"/>.</summary>
    public const int SlotCount = 12;

    /// <summary>
    /// Indexed by (int)Slot, so the order of the Slot members is the storage order, and the length
    /// stays SlotCount. A `with` copy shares this array, so every writer clones it before changing
    /// a slot.
    /// </summary>
    private string?[] _colors = new string?[SlotCount];

    /// <summary>Heading font (major), a <c>latin</c> typeface name.</summary>
    public string MajorFont { get; init; } = "Calibri Light";

    /// <summary>Body font (minor), a <c>latin</c> typeface name.</summary>
    public string MinorFont { get; init; } = "Calibri";

    /// <summary>A slot's colour as an <c>RRGGBB</c> token without a leading <c>#</c>, or <see langword="null"/> when that slot is absent from the part.</summary>
    public string? this[Slot slot] => _colors[(int)slot];

    /// <summary>
    /// Every slot's colour in the order of <see cref="Slot"/>, with <see langword="null"/> for a slot
    /// whose <c>&lt;a:clrScheme&gt;</c> child is absent.
    /// </summary>
    public IReadOnlyList<string?> Colors => Array.AsReadOnly(_colors);

    /// <summary>A slot's colour, or <see langword="null"/> when that slot is absent from the part.</summary>
    /// <remarks>
    /// The token is parsed with <see cref="Color.Parse"/>.
    /// </remarks>
    public Color? GetColor(Slot slot)
    {
        var token = _colors[(int)slot];
        // Tokens from WithColor never carry '#', but FromEngine stores tokens as given, so a
        // leading '#' is accepted here too.
        return string.IsNullOrEmpty(token) ? null : Color.Parse(token.StartsWith('#') ? token : "#" + token);
    }

    /// <summary>A new theme with one slot's colour replaced; <see langword="null"/> clears it.</summary>
    /// <param name="token">Six hex digits, <c>RRGGBB</c> or <c>#RRGGBB</c>, with no alpha.</param>
    /// <exception cref="ArgumentException"><paramref name="token"/> is not a six-hex-digit colour.</exception>
    public Theme WithColor(Slot slot, string? token)
    {
        // Only one leading '#' is removed; "##123456" stays seven characters and fails the check
        // below.
        var normalised = token is null ? null : token.StartsWith('#') ? token[1..] : token;
        // E.g. "#1a2b3c" passes as "1a2b3c" and is stored as "1A2B3C"; an eight-digit value with
        // alpha is rejected.
        if (normalised is not null && !(normalised.Length == 6 && normalised.All(Uri.IsHexDigit)))
        {
            throw new ArgumentException("a theme color is six hex digits, RRGGBB, got " + token, nameof(token));
        }
        // Cloned so this theme, and any copy sharing its array, keeps its old colours.
        var colors = (string?[])_colors.Clone();
        colors[(int)slot] = normalised?.ToUpperInvariant();
        // The fonts carry over; only the colour array is replaced.
        return this with { _colors = colors };
    }

    /// <summary>A new theme with one slot's colour replaced by <paramref name="color"/>, which is dropped to its RGB; <see langword="null"/> clears the slot.</summary>
    /// <remarks>Only the <c>RRGGBB</c> part is kept, so an alpha does not survive.</remarks>
    public Theme WithColor(Slot slot, Color? color) => WithColor(slot, color is null ? null : (color.ToArgb() & 0x00FFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture));

    internal static Theme FromEngine(string?[] colors, string? majorFont, string? minorFont)
    {
        var slots = new string?[SlotCount];
        // Colours beyond SlotCount are dropped, and a shorter array leaves the remaining slots
        // null.
        Array.Copy(colors, slots, Math.Min(colors.Length, SlotCount));
        // Missing fonts become empty strings, not the Calibri defaults.
        return new Theme { _colors = slots, MajorFont = majorFont ?? string.Empty, MinorFont = minorFont ?? string.Empty };
    }

    /// <summary>
    /// A copy, so callers cannot change this theme's slots through it.
    /// </summary>
    internal string?[] ColorArray() => (string?[])_colors.Clone();

    /// <inheritdoc />
    public bool Equals(Theme? other) =>
        other is not null && MajorFont == other.MajorFont && MinorFont == other.MinorFont && _colors.AsSpan().SequenceEqual(other._colors);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(MajorFont);
        hash.Add(MinorFont);
        // Colours are hashed element by element to match Equals, which compares the arrays by
        // content, not by reference.
        foreach (var color in _colors)
        {
            hash.Add(color);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// A colour slot of the scheme, which the workbook calls <i>a:lt1</i>, <i>a:dk1</i> and so on.
    /// </summary>
    public enum Slot
    {
        /// <summary><c>tx1</c>, Excel's Dark 1.</summary>
        Dark1,
        /// <summary><c>bg1</c>, Excel's Light 1.</summary>
        Light1,
        /// <summary><c>tx2</c>, Excel's Dark 2.</summary>
        Dark2,
        /// <summary><c>bg2</c>, Excel's Light 2.</summary>
        Light2,
        /// <summary>Accent 1.</summary>
        Accent1,
        /// <summary>Accent 2.</summary>
        Accent2,
        /// <summary>Accent 3.</summary>
        Accent3,
        /// <summary>Accent 4.</summary>
        Accent4,
        /// <summary>Accent 5.</summary>
        Accent5,
        /// <summary>Accent 6.</summary>
        Accent6,
        /// <summary>Hyperlink.</summary>
        Hyperlink,
        /// <summary>Followed hyperlink.</summary>
        FollowedHyperlink,
    }
}
