namespace Calteto.Sheets.IO;

/// <summary>How an HTML export should be laid out.</summary>
public sealed record HtmlOptions
{
    /// <summary>
    /// Embeds the stylesheet in the page, so the result is a single file —
    /// what an export flow wants.
    /// </summary>
    /// <remarks>
    /// With it off the stylesheet is written beside the page as
    /// <c>&lt;name&gt;.css</c> and the page links to it.
    /// </remarks>
    public bool SingleFile { get; init; }
}
