using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>
/// A cell note: its author, its text and, for a rich note, its formatted runs.
/// </summary>
/// <param name="Author"><c>Author</c>.</param>
/// <param name="Text"><c>Text</c>.</param>
public sealed record Comment(string? Author, string Text)
{
    /// <summary>
    /// A plain comment starts with no runs.
    /// </summary>
    private readonly ValueList<TextRun> _runs = ValueList<TextRun>.Empty;

    /// <summary>The rich-text runs; empty for a plain comment.</summary>
    public IReadOnlyList<TextRun> Runs
    {
        get => _runs;
        // Setting Runs leaves Text as it is. Only Rich derives Text from the runs.
        init => _runs = ValueList<TextRun>.FromNonNull(value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }

    /// <summary>
    /// A rich comment from formatted runs. Every run needs text; the comment's text is the
    /// runs' texts joined.
    /// <code>
    /// workbook.Sheets[0].Cells[0, 1].Comment =
    ///     Comment.Rich("Reviewer", new TextRun { Text = "Approved", Bold = true },
    ///                              new TextRun { Text = " for Q3" });
    /// </code>
    /// </summary>
    /// <param name="author">Names the author.</param>
    /// <param name="runs"><c>runs</c>.</param>
    public static Comment Rich(string author, params TextRun[] runs)
    {
        ArgumentNullException.ThrowIfNull(author);
        ArgumentNullException.ThrowIfNull(runs);
        var list = ValueList<TextRun>.FromNonNull(runs, nameof(runs));
        // Zero runs are refused, and so is any run whose text is null or empty.
        if (list.Count == 0 || list.Any(r => string.IsNullOrEmpty(r.Text)))
        {
            throw new ArgumentException("a rich comment needs one or more runs, each with text", nameof(runs));
        }

        // Texts are joined with no separator: "Approved" and " for Q3" give "Approved for Q3".
        var b = new System.Text.StringBuilder();
        foreach (var run in list)
        {
            b.Append(run.Text);
        }

        // Runs is set through its init accessor, which refuses null as well.
        return new Comment(author, b.ToString()) { Runs = list };
    }

    /// <summary>Compares the author, the text and the runs in order.</summary>
    /// <param name="other">The comment to compare with.</param>
    public bool Equals(Comment? other) =>
        other is not null && Author == other.Author && Text == other.Text && Runs.SequenceEqual(other.Runs);

    /// <summary>A hash of the author, the text and the number of runs.</summary>
    public override int GetHashCode() => HashCode.Combine(Author, Text, Runs.Count);
}
