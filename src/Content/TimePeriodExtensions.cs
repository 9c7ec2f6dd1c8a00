namespace Calteto.Sheets.Content;
internal static class TimePeriodExtensions
{
    internal static string Token(this TimePeriod value) => value switch
    {
        TimePeriod.Today => "today",
        TimePeriod.Yesterday => "yesterday",
        TimePeriod.Tomorrow => "tomorrow",
        TimePeriod.Last7Days => "last7Days",
        TimePeriod.ThisWeek => "thisWeek",
        TimePeriod.LastWeek => "lastWeek",
        TimePeriod.NextWeek => "nextWeek",
        TimePeriod.ThisMonth => "thisMonth",
        TimePeriod.LastMonth => "lastMonth",
        TimePeriod.NextMonth => "nextMonth",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };
    /// <summary>
    /// Reverses Token for all ten values; matching is exact, so null or any other string, including
    /// "Today", gives null instead of throwing.
    /// </summary>
    internal static TimePeriod? From(string? token) => token switch
    {
        "today" => TimePeriod.Today,
        "yesterday" => TimePeriod.Yesterday,
        "tomorrow" => TimePeriod.Tomorrow,
        "last7Days" => TimePeriod.Last7Days,
        "thisWeek" => TimePeriod.ThisWeek,
        "lastWeek" => TimePeriod.LastWeek,
        "nextWeek" => TimePeriod.NextWeek,
        "thisMonth" => TimePeriod.ThisMonth,
        "lastMonth" => TimePeriod.LastMonth,
        "nextMonth" => TimePeriod.NextMonth,
        _ => null,
    };
}
