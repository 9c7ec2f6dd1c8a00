using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>Highlights dates falling within a relative time period.</summary>
public sealed record DateOccurringRule(TimePeriod Period) : HighlightRule
{
    internal override void Write(Dictionary<string, object?> m)
    {
        m["type"] = "timePeriod";
        // The type stays fixed; the period goes in its own token key.
        m["timePeriod"] = Period.Token();
        WriteStyle(m);
    }
}
