using Calteto.Sheets.Internal;

namespace Calteto.Sheets.IO;

/// <summary>
/// How a rendered image should turn out. Every field is optional:
/// <c>default(ImageOptions)</c> and "no options at all" produce the same
/// bytes, so a tuned export never changes a document that did not ask.
/// </summary>
public sealed record ImageOptions
{
    /// <summary>
    /// The scale applied to the computed layout: a number glyphs and the
    /// line rules scale by, so text and rules stay in proportion at any
    /// size. Default <c>1.0</c>.
    /// </summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>
    /// The exact pixel width the layout must fit, in PNG and JPEG output —
    /// takes precedence over <see cref="Scale"/>, so a UI canvas can ask
    /// for exactly the width its element has.
    /// </summary>
    /// <remarks>
    /// Must be <c>&gt;= 1</c>. <see langword="null"/> leaves the layout at
    /// its natural width, scaled by <see cref="Scale"/>.
    /// </remarks>
    public int? WidthInPixels { get; init; }

    /// <summary>
    /// <see langword="true"/> draws the engine's default sheet gridlines
    /// over themes that do not paint their own.
    /// </summary>
    public bool? Gridlines { get; init; }

    /// <summary>
    /// Renders one page (1-based, across the workbook's listed sheets) as
    /// a single image instead of walking cell ranges; yields exactly one
    /// element. Ignored when a range is passed to
    /// <see cref="Workbook.ToBase64PngAsync">ToBase64PngAsync</see> or
    /// <see cref="Workbook.ToBase64JpegAsync">ToBase64JpegAsync</see>
    /// explicitly. <see langword="null"/> disables page mode. An
    /// out-of-range page yields one empty image rather than an error.
    /// </summary>
    public int? Page { get; init; }

    /// <summary>
    /// Directories searched before the system's font directories, in
    /// order — TTF files only (TrueType outlines, the same scope as the
    /// PDF export's <see cref="PdfOptions.FontDirectories"/>).
    /// </summary>
    public IReadOnlyList<string> FontDirectories
    {
        get => _fontDirectories;
        init => _fontDirectories = ValueList<string>.FromNonNull(
            value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }
    readonly ValueList<string> _fontDirectories = ValueList<string>.Empty;

    internal static string? ToJson(ImageOptions? options, string? range) {
        // With neither options nor a range there is no JSON at all, so the engine takes its bare
        // defaults.
        if (options is null && range is null) return null;
        var obj = new Dictionary<string, object?>();
        if (options is not null) {
            // Scale is written whenever options are given, even at its default 1.0.
            obj["scale"] = options.Scale;
            // The nullable fields are sent only when set, so an unset one is absent rather than
            // sent as null.
            if (options.WidthInPixels is int width) obj["targetWidthPx"] = width;
            if (options.Gridlines is bool grid) obj["gridLines"] = grid;
            if (options.Page is int page) obj["page"] = page;
            // An empty list is omitted, so the engine searches only the system font directories.
            if (options.FontDirectories.Count > 0)
                obj["fontDirs"] = options.FontDirectories.ToList();
        }
        // The range is sent even without options, and it takes precedence over page mode.
        if (range is not null) obj["range"] = range;
        return Json.Encode(obj, "image options");
    }
}
