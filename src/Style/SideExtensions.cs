namespace Calteto.Sheets.Style;

/// <summary>Wire tokens for <see cref="Side"/>; unlike the other style enums these are capitalised names, not lower-cased tokens.</summary>
internal static class SideExtensions
{
    /// <summary>
    /// Each key is the member's own name; an undefined value throws instead of producing a key.
    /// </summary>
    internal static string Key(this Side side) => side switch
    {
        Side.Left => "Left",
        Side.Right => "Right",
        Side.Top => "Top",
        Side.Bottom => "Bottom",
        Side.Diagonal => "Diagonal",
        _ => throw new ArgumentOutOfRangeException(nameof(side)),
    };
}
