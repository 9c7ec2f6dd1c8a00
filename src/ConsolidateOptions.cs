namespace Calteto.Sheets;

/// <summary>
/// Options for <see cref="ConsolidateFunctions.Consolidate"/>.
/// </summary>
public sealed record ConsolidateOptions
{
    /// <summary>
    /// When true, labels in the top row are used for matching.
    /// </summary>
    public bool TopRow { get; init; }

    /// <summary>
    /// When true, labels in the left column are used for matching.
    /// </summary>
    public bool LeftColumn { get; init; }
}
