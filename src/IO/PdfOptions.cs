using Calteto.Sheets.Internal;

namespace Calteto.Sheets.IO;

/// <summary>
/// Options for the PDF export. Every field is optional: <c>default(PdfOptions)</c>
/// and a null options snapshot produce the same bytes.
/// </summary>
public sealed record PdfOptions
{
    /// <summary>The document's Title metadata.</summary>
    public string? Title { get; init; }

    /// <summary>The document's Author metadata.</summary>
    public string? Author { get; init; }

    /// <summary>
    /// Which pages to export, in the "1-3,5" syntax ("all" means every
    /// page). Pages are counted across the exported sheets. Combined with
    /// <see cref="Sheets"/>/<see cref="SheetNames"/> when both are given.
    /// Invalid text throws <see cref="ArgumentException"/>.
    /// </summary>
    public string? PageRange { get; init; }

    /// <summary>
    /// The sheets to export, 1-based. <see langword="null"/> means all,
    /// <see cref="Array.Empty{T}"/> means none.
    /// </summary>
    public IReadOnlyList<int>? Sheets {
        get => _sheets;
        init => _sheets = ValueList<int>.From(value);
    }
    readonly ValueList<int> _sheets;

    /// <summary>
    /// The sheets to export, by name. <see langword="null"/> means all,
    /// <see cref="Array.Empty{T}"/> means none.
    /// </summary>
    public IReadOnlyList<string>? SheetNames {
        get => _sheetNames;
        // Unlike FontDirectories, a null list is passed through here rather than rejected, because
        // null means all sheets.
        init => _sheetNames = ValueList<string>.FromNonNull(value,
            nameof(value));
    }
    readonly ValueList<string> _sheetNames;

    /// <summary>
    /// Scales every sheet (capped at 100%) to fit <b>each</b> page's
    /// printable area — a page wider than the area is scaled down to that
    /// page's width preserving aspect ratio; a page that already fits is
    /// left untouched.
    /// </summary>
    /// <remarks>
    /// Default <see langword="null"/> leaves the pages exactly as printed.
    /// </remarks>
    public PdfFit? FitTo { get; init; }

    /// <summary>The password a reader needs to open the document.</summary>
    public string? UserPassword { get; init; }

    /// <summary>
    /// The password that changes the document's permissions.
    /// </summary>
    /// <remarks>
    /// When different from <see cref="UserPassword"/> the document is
    /// encrypted with the modern AES standard — the owner password governs
    /// the <c>Allow*</c> permission flags below. Setting only an owner
    /// password leaves the document openable (empty user password) but
    /// permission-restricted.
    /// </remarks>
    public string? OwnerPassword { get; init; }

    /// <summary>Permit printing. Default <see langword="true"/>.</summary>
    public bool AllowPrint { get; init; } = true;

    /// <summary>Permit text extraction (copying). Default <see langword="true"/>.</summary>
    public bool AllowCopy { get; init; } = true;

    /// <summary>Permit modification (assembly). Default <see langword="true"/>.</summary>
    public bool AllowModify { get; init; } = true;

    /// <summary>A faint text stamped over every page — null or empty disables it.</summary>
    public string? Watermark { get; init; }

    /// <summary>
    /// Writes one outline entry per exported sheet, in export order — click
    /// a sheet, jump to its first page.
    /// </summary>
    /// <remarks>Default <see langword="false"/>.</remarks>
    public bool Bookmarks { get; init; }

    /// <summary>
    /// Directories searched for TTF fonts <b>before</b> the system's font
    /// directories, in order. Forces the embedded (Composite) path, which
    /// embeds the glyphs in use.
    /// </summary>
    /// <remarks>
    /// Caller paths must exist — an invalid path makes the export throw
    /// <c>CaltetoException</c>.
    /// </remarks>
    public IReadOnlyList<string> FontDirectories {
        get => _fontDirectories;
        // A null list is rejected outright, and the field starts empty, so the getter never
        // returns null.
        init => _fontDirectories = ValueList<string>.FromNonNull(
            value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }
    readonly ValueList<string> _fontDirectories = ValueList<string>.Empty;

    /// <summary>
    /// Writes a PDF/A-1b document — an embedded sRGB OutputIntent (and an
    /// XMP stream in the strictly conforming arm).
    /// </summary>
    /// <remarks>
    /// Selects the embedded fonts path
    /// (a PDF/A-1b document's fonts must be embedded). Default
    /// <see langword="false"/>.
    /// </remarks>
    public bool PdfA { get; init; }

    /// <summary>
    /// Optional fields are written only when set, and the booleans only when on, so an unset option
    /// falls to the engine's own default.
    /// </summary>
    internal string ToJson() {
        var obj = new Dictionary<string, object?>();
        if (Title is not null) obj["title"] = Title;
        if (Author is not null) obj["author"] = Author;
        if (PageRange is not null) obj["pageRange"] = PageRange;
        // Null omits the key (all sheets) while an empty list is sent as [] (no sheets), so the
        // two must never be collapsed.
        if (Sheets is not null) obj["sheets"] = Sheets.ToList();
        if (SheetNames is not null) obj["sheetNames"] = SheetNames.ToList();
        // The JSON token is the lowercased enum member name, so renaming a PdfFit member changes
        // what the engine receives.
        if (FitTo is not null) obj["fitTo"] = FitTo.ToString()!.ToLowerInvariant();
        if (UserPassword is not null) obj["userPassword"] = UserPassword;
        if (OwnerPassword is not null) obj["ownerPassword"] = OwnerPassword;
        // The permission flags are always sent, even at their default true, so a false is never
        // lost to an omitted key.
        obj["allowPrint"] = AllowPrint;
        obj["allowCopy"] = AllowCopy;
        obj["allowModify"] = AllowModify;
        if (Watermark is not null) obj["watermark"] = Watermark;
        // Written only when true, so a default record adds no key for these flags.
        if (Bookmarks) obj["bookmarks"] = true;
        if (FontDirectories.Count > 0) obj["fontDirs"] = FontDirectories.ToList();
        if (PdfA) obj["pdfA"] = true;
        return Json.Encode(obj, "pdf options");
    }
}
