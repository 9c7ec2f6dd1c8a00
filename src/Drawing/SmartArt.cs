using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// One SmartArt diagram, extracted: its layout, its styles, its position and its node texts.
/// </summary>
/// <param name="LayoutFamily"><c>LayoutFamily</c>.</param>
/// <param name="LayoutId"><c>LayoutId</c>.</param>
/// <param name="QuickStyle">A quick style.</param>
/// <param name="ColorStyle">A color style.</param>
/// <param name="Anchor">A <see cref="DrawingAnchor"/> value.</param>
/// <param name="NodeTexts"><c>NodeTexts</c>.</param>
public sealed record SmartArt(
    SmartArtLayoutFamily LayoutFamily,
    string LayoutId,
    string? QuickStyle,
    string? ColorStyle,
    DrawingAnchor Anchor,
    IReadOnlyList<string> NodeTexts)
{
    /// <summary>
    /// The constructor's list is refused when null, before the stored list is built from it.
    /// </summary>
    private readonly ValueList<string> _nodeTexts =
        ValueList<string>.FromNonNull(NodeTexts ?? throw new ArgumentNullException(nameof(NodeTexts)), nameof(NodeTexts));

    /// <summary>The node texts, in sequence order.</summary>
    public IReadOnlyList<string> NodeTexts
    {
        get => _nodeTexts;
        // The init accessor repeats the constructor's null check, so a with-expression cannot set
        // a null list.
        init => _nodeTexts = ValueList<string>.FromNonNull(value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }

    /// <summary>Compares every member, the node texts in order.</summary>
    /// <param name="other">The diagram to compare with.</param>
    public bool Equals(SmartArt? other) =>
        other is not null && LayoutFamily == other.LayoutFamily && LayoutId == other.LayoutId
        && QuickStyle == other.QuickStyle && ColorStyle == other.ColorStyle && Anchor == other.Anchor
        && NodeTexts.SequenceEqual(other.NodeTexts);

    /// <summary>A hash of every member but the node texts.</summary>
    public override int GetHashCode() => HashCode.Combine(LayoutFamily, LayoutId, QuickStyle, ColorStyle, Anchor);

    internal static SmartArt FromMap(IReadOnlyDictionary<string, object?> m)
    {
        var texts = new List<string>();
        // Node texts are read only when they are stored as a list. A missing value or any other
        // kind gives no texts.
        if (m.TryGetValue("nodeTexts", out var v) && v is List<object?> raw)
        {
            foreach (var t in raw)
            {
                // A null entry becomes an empty string, so the list holds no nulls.
                texts.Add(t?.ToString() ?? "");
            }
        }

        // Missing fields fall back to defaults: an empty layout id, null styles, and row and
        // column 0 for each anchor corner.
        return new SmartArt(
            FamilyOf(Json.Str(m, "layoutFamily")),
            Json.Str(m, "layoutId") ?? "",
            Json.Str(m, "quickStyle"),
            Json.Str(m, "colorStyle"),
            new DrawingAnchor(
                Json.Int(m, "fromRow") ?? 0, Json.Int(m, "fromCol") ?? 0,
                Json.Int(m, "toRow") ?? 0, Json.Int(m, "toCol") ?? 0),
            texts);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. A missing or unknown token maps to Unsupported.
    /// </summary>
    private static SmartArtLayoutFamily FamilyOf(string? token) => token switch
    {
        "process" => SmartArtLayoutFamily.Process,
        "list" => SmartArtLayoutFamily.List,
        "cycle" => SmartArtLayoutFamily.Cycle,
        "hierarchy" => SmartArtLayoutFamily.Hierarchy,
        "pyramid" => SmartArtLayoutFamily.Pyramid,
        "matrix" => SmartArtLayoutFamily.Matrix,
        "relationship" => SmartArtLayoutFamily.Relationship,
        "snake" => SmartArtLayoutFamily.Snake,
        "textList" => SmartArtLayoutFamily.TextList,
        _ => SmartArtLayoutFamily.Unsupported,
    };
}
